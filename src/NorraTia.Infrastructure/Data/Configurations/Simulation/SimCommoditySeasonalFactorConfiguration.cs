/*
 * Maps seasonal factor rows to sim.CommoditySeasonalFactors, with one row per commodity type, era
 * code and month. A commodity type that still has factors cannot be deleted.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimCommoditySeasonalFactorConfiguration : IEntityTypeConfiguration<SimCommoditySeasonalFactor>
{
    public void Configure(EntityTypeBuilder<SimCommoditySeasonalFactor> builder)
    {
        builder.ToTable("CommoditySeasonalFactors", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.EraCode).IsRequired().HasMaxLength(20);
        // decimal(4,2) limits the factor to 99.99 with two decimal places, for example 1.25.
        builder.Property(e => e.SeasonalFactor).HasColumnType("decimal(4,2)");

        builder.HasOne(e => e.CommodityType)
            .WithMany(c => c.SeasonalFactors)
            .HasForeignKey(e => e.CommodityTypeId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => new { e.CommodityTypeId, e.EraCode, e.Month }).IsUnique();
    }
}
