/*
 * Maps regional factor rows to sim.CommodityRegionalFactors. Each row is tied to one commodity
 * type and one region, and neither can be deleted while factors still point to it. At most one row
 * may exist per commodity, era code and region.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimCommodityRegionalFactorConfiguration : IEntityTypeConfiguration<SimCommodityRegionalFactor>
{
    public void Configure(EntityTypeBuilder<SimCommodityRegionalFactor> builder)
    {
        builder.ToTable("CommodityRegionalFactors", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.EraCode).IsRequired().HasMaxLength(20);
        // Both percentages use decimal(5,2), so each holds values up to 999.99 with two decimal
        // places.
        builder.Property(e => e.ProductionPct).HasColumnType("decimal(5,2)");
        builder.Property(e => e.ConsumptionPct).HasColumnType("decimal(5,2)");

        builder.HasOne(e => e.CommodityType)
            .WithMany(c => c.RegionalFactors)
            .HasForeignKey(e => e.CommodityTypeId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(e => e.Region)
            .WithMany(r => r.RegionalFactors)
            .HasForeignKey(e => e.RegionId)
            .OnDelete(DeleteBehavior.Restrict);

        // EraCode is required, so no part of this composite unique key can be null.
        builder.HasIndex(e => new { e.CommodityTypeId, e.EraCode, e.RegionId }).IsUnique();
    }
}
