/*
 * Maps curated episode schedules to EpisodeSchedules in the sim schema, keyed on Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimEpisodeScheduleConfiguration : IEntityTypeConfiguration<SimEpisodeSchedule>
{
    public void Configure(EntityTypeBuilder<SimEpisodeSchedule> builder)
    {
        builder.ToTable("EpisodeSchedules", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.CuratedBy).IsRequired().HasMaxLength(100);
        builder.Property(e => e.Notes).HasMaxLength(1000);

        // The unique index allows only one schedule per era and cycle year.
        builder.HasIndex(e => new { e.EraId, e.CycleYear }).IsUnique();
        // This index speeds up lookups of schedules by their active flag.
        builder.HasIndex(e => e.IsActive);
    }
}
