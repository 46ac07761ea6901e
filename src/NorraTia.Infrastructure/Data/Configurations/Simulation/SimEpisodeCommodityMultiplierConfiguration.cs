/*
 * Maps per-episode commodity multipliers to sim.EpisodeCommodityMultipliers, with one row per
 * episode and commodity code. The episode link and its cascade delete are set up in the episode
 * configuration.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimEpisodeCommodityMultiplierConfiguration : IEntityTypeConfiguration<SimEpisodeCommodityMultiplier>
{
    public void Configure(EntityTypeBuilder<SimEpisodeCommodityMultiplier> builder)
    {
        builder.ToTable("EpisodeCommodityMultipliers", "sim");
        builder.HasKey(e => e.Id);

        // This is a plain code string; no foreign key to a commodity type is configured here.
        builder.Property(e => e.CommodityCode).IsRequired().HasMaxLength(20);
        // decimal(6,3) holds up to 999.999, for example 1.125 for a 12.5% increase.
        builder.Property(e => e.VolumeMultiplier).HasColumnType("decimal(6,3)");
        builder.Property(e => e.PriceMultiplier).HasColumnType("decimal(6,3)");
        builder.Property(e => e.Reason).HasMaxLength(200);

        builder.HasIndex(e => new { e.EpisodeId, e.CommodityCode }).IsUnique();
    }
}
