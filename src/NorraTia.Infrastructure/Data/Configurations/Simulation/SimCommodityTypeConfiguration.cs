/*
 * Maps commodity types to sim.CommodityTypes. It sets which text columns are required and how long
 * they may be, the precision of the per-car weight, a unique code, and a non-unique index for
 * lookups by category.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimCommodityTypeConfiguration : IEntityTypeConfiguration<SimCommodityType>
{
    public void Configure(EntityTypeBuilder<SimCommodityType> builder)
    {
        builder.ToTable("CommodityTypes", "sim");
        builder.HasKey(e => e.Id);

        builder.Property(e => e.Code).IsRequired().HasMaxLength(20);
        builder.Property(e => e.Name).IsRequired().HasMaxLength(100);
        builder.Property(e => e.Category).IsRequired().HasMaxLength(50);
        builder.Property(e => e.AarCommodityGroup).HasMaxLength(100);
        builder.Property(e => e.DefaultCarType).IsRequired().HasMaxLength(10);
        builder.Property(e => e.AlternateCarTypes).HasMaxLength(200);
        builder.Property(e => e.UnitOfMeasure).IsRequired().HasMaxLength(20);
        // decimal(8,2) holds up to 999999.99 tons per car.
        builder.Property(e => e.WeightPerCarTons).HasColumnType("decimal(8,2)");

        // Codes must be unique, because episode multipliers name a commodity by this code string
        // rather than by a foreign key.
        builder.HasIndex(e => e.Code).IsUnique();
        builder.HasIndex(e => e.Category);
    }
}
