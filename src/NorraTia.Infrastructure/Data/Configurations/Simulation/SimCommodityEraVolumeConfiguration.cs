/*
 * Maps commodity era volume rows to the sim.CommodityEraVolumes table for Entity Framework Core,
 * setting decimal precision, a length limit on notes, the link to the commodity type and a rule of
 * one row per commodity per year.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimCommodityEraVolumeConfiguration : IEntityTypeConfiguration<SimCommodityEraVolume>
{
    public void Configure(EntityTypeBuilder<SimCommodityEraVolume> builder)
    {
        builder.ToTable("CommodityEraVolumes", "sim");
        builder.HasKey(e => e.Id);

        // Precision 5 and scale 2 hold values up to 999.99, for example 12.35.
        builder.Property(e => e.PercentOfTotal).HasColumnType("decimal(5,2)");
        builder.Property(e => e.RevenueIndex).HasColumnType("decimal(6,1)");
        builder.Property(e => e.Notes).HasMaxLength(200);

        builder.HasOne(e => e.CommodityType)
            .WithMany(c => c.EraVolumes)
            .HasForeignKey(e => e.CommodityTypeId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => new { e.CommodityTypeId, e.Year }).IsUnique();
    }
}
