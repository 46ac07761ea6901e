/*
 * Maps per-region weather for an episode to EpisodeRegionalWeather in the sim schema, with
 * required text fields, a scaled multiplier column and a uniqueness rule per region.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimEpisodeRegionalWeatherConfiguration : IEntityTypeConfiguration<SimEpisodeRegionalWeather>
{
    public void Configure(EntityTypeBuilder<SimEpisodeRegionalWeather> builder)
    {
        builder.ToTable("EpisodeRegionalWeather", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.Region).IsRequired().HasMaxLength(50);
        builder.Property(e => e.Precipitation).IsRequired().HasMaxLength(20);
        builder.Property(e => e.Severity).IsRequired().HasMaxLength(20);
        // decimal(6,3) allows values up to 999.999, for example 1.250 stored exactly.
        builder.Property(e => e.TrafficImpactMultiplier).HasColumnType("decimal(6,3)");
        builder.Property(e => e.Description).HasMaxLength(500);

        // An episode may have at most one weather row per region, and a second insert for the same
        // pair is rejected by the database.
        builder.HasIndex(e => new { e.EpisodeId, e.Region }).IsUnique();
    }
}
