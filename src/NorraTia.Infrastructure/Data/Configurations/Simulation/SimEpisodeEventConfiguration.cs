/*
 * Maps episode events to the EpisodeEvents table in the sim schema for EF Core's model builder. It
 * keys rows on Id, requires a type and a title, caps the text columns and adds a lookup index per
 * episode.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimEpisodeEventConfiguration : IEntityTypeConfiguration<SimEpisodeEvent>
{
    public void Configure(EntityTypeBuilder<SimEpisodeEvent> builder)
    {
        builder.ToTable("EpisodeEvents", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.EventType).IsRequired().HasMaxLength(50);
        builder.Property(e => e.Title).IsRequired().HasMaxLength(200);
        builder.Property(e => e.Description).HasMaxLength(2000);
        // decimal(4,2) keeps two digits on each side of the point, so the largest value it can
        // store is 99.99.
        builder.Property(e => e.ImpactSeverity).HasColumnType("decimal(4,2)");
        builder.Property(e => e.AffectedRegion).HasMaxLength(50);
        builder.Property(e => e.AffectedCommodity).HasMaxLength(20);
        builder.Property(e => e.ImpactMechanic).HasMaxLength(50);

        // The index is not unique, so one episode may hold several events of the same type.
        // Because it leads with EpisodeId, it also serves queries that filter by episode alone.
        builder.HasIndex(e => new { e.EpisodeId, e.EventType });
    }
}
