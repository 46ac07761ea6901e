using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity Framework configuration for the Waybill entity.
/// </summary>
public class WaybillConfiguration : BaseEntityConfiguration<Waybill>
{
    public override void Configure(EntityTypeBuilder<Waybill> builder)
    {
        base.Configure(builder);

        builder.ToTable("Waybills");

        // Properties
        builder.Property(w => w.OrganizationId)
            .IsRequired();

        builder.Property(w => w.LayoutId)
            .IsRequired();

        // The number only has to be unique within a layout, through the unique index below, not
        // across the organization.
        builder.Property(w => w.WaybillNumber)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(w => w.Commodity)
            .IsRequired()
            .HasMaxLength(255);

        builder.Property(w => w.CommodityCode)
            .HasMaxLength(50);

        builder.Property(w => w.WeightTons)
            .HasPrecision(10, 2);

        builder.Property(w => w.SpecialHandling)
            .HasMaxLength(500);

        builder.Property(w => w.HazmatClass)
            .HasMaxLength(50);

        builder.Property(w => w.Notes)
            .HasMaxLength(2000);

        // Step numbering starts at 1, and a new waybill is stored with one step unless told
        // otherwise.
        builder.Property(w => w.CurrentStepNumber)
            .IsRequired()
            .HasDefaultValue(1);

        builder.Property(w => w.StepCount)
            .IsRequired()
            .HasDefaultValue(1);

        // Database defaults apply only when EF sends no value. A property left at its CLR default
        // is treated as unset, so the enum's default member may be replaced by these defaults on
        // insert.
        builder.Property(w => w.Priority)
            .IsRequired()
            .HasDefaultValue(WaybillPriority.Normal);

        builder.Property(w => w.Status)
            .IsRequired()
            .HasDefaultValue(WaybillStatus.Draft);

        // Trip / Hazmat properties. TripCount defaults to 1 (single trip);
        // CurrentTrip defaults to 1 (start at trip 1). IsHazmat defaults to
        // false explicitly so EF doesn't rely on CLR initialization order.
        builder.Property(w => w.TripCount)
            .HasDefaultValue(1);
        builder.Property(w => w.CurrentTrip)
            .HasDefaultValue(1);
        builder.Property(w => w.IsHazmat)
            .HasDefaultValue(false);

        // CurrentStep isn't a mapped property, so tell EF Core
        // explicitly to ignore it.
        builder.Ignore(w => w.CurrentStep);

        // Indexes
        builder.HasIndex(w => w.OrganizationId);
        // These single-column indexes back filtering by layout, status, industry or assigned car.
        // None of them is filtered on soft deletion.
        builder.HasIndex(w => w.LayoutId);
        builder.HasIndex(w => w.Status);
        builder.HasIndex(w => w.OriginIndustryId);
        builder.HasIndex(w => w.DestinationIndustryId);
        builder.HasIndex(w => w.AssignedRollingStockId);

        // Two waybills in different layouts may share a number. Within one layout, a duplicate
        // fails on insert.
        builder.HasIndex(w => new { w.LayoutId, w.WaybillNumber })
            .IsUnique();

        // Relationships
        builder.HasOne(w => w.Layout)
            .WithMany()
            .HasForeignKey(w => w.LayoutId)
            .OnDelete(DeleteBehavior.Restrict);

        // Restrict means an industry, car or equipment assignment still referenced by a waybill
        // cannot be deleted until the waybill is changed.
        builder.HasOne(w => w.OriginIndustry)
            .WithMany()
            .HasForeignKey(w => w.OriginIndustryId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(w => w.DestinationIndustry)
            .WithMany()
            .HasForeignKey(w => w.DestinationIndustryId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(w => w.AssignedRollingStock)
            .WithMany()
            .HasForeignKey(w => w.AssignedRollingStockId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(w => w.EquipmentAssignment)
            .WithMany()
            .HasForeignKey(w => w.EquipmentAssignmentId)
            .OnDelete(DeleteBehavior.Restrict);

        // Step objects are children of the waybill — cascade on waybill
        // delete so deleting a waybill doesn't require manual clean up.
        builder.HasMany(w => w.Steps)
            .WithOne(s => s.Waybill)
            .HasForeignKey(s => s.WaybillId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
