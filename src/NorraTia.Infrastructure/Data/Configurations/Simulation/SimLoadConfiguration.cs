/*
 * Maps simulated freight loads to the Loads table in the sim schema. Waybill, commodity, origin,
 * destination and position text are required. Distances and speeds are stored with fixed
 * precision, and status and priority are stored as integers. Each load belongs to an era that
 * cannot be deleted while loads reference it, and a load's events are deleted together with the
 * load.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Data.Configurations.Simulation;

public class SimLoadConfiguration : IEntityTypeConfiguration<SimLoad>
{
    public void Configure(EntityTypeBuilder<SimLoad> builder)
    {
        builder.ToTable("Loads", "sim");

        builder.HasKey(e => e.Id);

        builder.Property(e => e.WaybillNumber).IsRequired().HasMaxLength(50);
        builder.Property(e => e.Commodity).IsRequired().HasMaxLength(100);
        builder.Property(e => e.CommodityCode).HasMaxLength(20);
        // HasPrecision(10,2) allows values up to 99,999,999.99, which also applies to the other
        // (10,2) mile columns below.
        builder.Property(e => e.WeightTons).HasPrecision(10, 2);
        builder.Property(e => e.OriginName).IsRequired().HasMaxLength(200);
        builder.Property(e => e.OriginRegion).IsRequired().HasMaxLength(100);
        builder.Property(e => e.DestinationName).IsRequired().HasMaxLength(200);
        builder.Property(e => e.DestinationRegion).IsRequired().HasMaxLength(100);
        builder.Property(e => e.TotalDistanceMiles).HasPrecision(10, 2);
        builder.Property(e => e.CurrentPositionMiles).HasPrecision(10, 2);
        builder.Property(e => e.CurrentLocationName).IsRequired().HasMaxLength(200);
        builder.Property(e => e.AverageSpeedMph).HasPrecision(6, 2);
        builder.Property(e => e.SpecialHandling).HasMaxLength(500);

        // Enums are saved as their numeric values, so renumbering or reordering enum members
        // changes what rows already in the database mean.
        builder.Property(e => e.Status).HasConversion<int>();
        builder.Property(e => e.Priority).HasConversion<int>();

        builder.HasIndex(e => e.EraId);
        builder.HasIndex(e => e.Status);
        // This index is not unique, so the schema itself does not stop two loads from sharing a
        // waybill number.
        builder.HasIndex(e => e.WaybillNumber);
        builder.HasIndex(e => new { e.EraId, e.Status });

        // WithMany() has no navigation, so the link to an era exists only from the load side.
        // Restrict refuses to delete an era that still has loads.
        builder.HasOne(e => e.Era)
            .WithMany()
            .HasForeignKey(e => e.EraId)
            .OnDelete(DeleteBehavior.Restrict);

        // Cascade removes a load's events from the database when the load is deleted.
        builder.HasMany(e => e.Events)
            .WithOne(ev => ev.Load)
            .HasForeignKey(ev => ev.LoadId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
