/*
 * Maps LayoutEquipmentAssignment, which ties a rolling stock item to a layout with its current
 * block, industry, train and move history, to the LayoutEquipmentAssignments table after the
 * shared base configuration. A unique index on LayoutId plus RollingStockId allows each item at
 * most once per layout, though the same item may be assigned to several layouts. Delete behavior
 * differs per link: removing a layout removes its assignments, removing an industry only clears
 * CurrentIndustryId, and removing an organization or a rolling stock item that is still referenced
 * is refused.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class LayoutEquipmentAssignmentConfiguration : BaseEntityConfiguration<LayoutEquipmentAssignment>
{
    public override void Configure(EntityTypeBuilder<LayoutEquipmentAssignment> builder)
    {
        base.Configure(builder);

        builder.ToTable("LayoutEquipmentAssignments");

        builder.Property(a => a.OrganizationId)
            .IsRequired();

        builder.Property(a => a.LayoutId)
            .IsRequired();

        builder.Property(a => a.RollingStockId)
            .IsRequired();

        // Status has no conversion, so the enum is stored as its underlying integer; Idle applies
        // as the database default when an insert omits the column.
        builder.Property(a => a.Status)
            .IsRequired()
            .HasDefaultValue(EquipmentAssignmentStatus.Idle);

        builder.Property(a => a.CurrentBlockId)
            .HasMaxLength(100);

        builder.Property(a => a.CurrentIndustryId);

        builder.Property(a => a.SpottedTrackName)
            .HasMaxLength(100);

        builder.Property(a => a.AssignedTrainSymbol)
            .HasMaxLength(50);

        builder.Property(a => a.PositionInTrain);

        builder.Property(a => a.LastMovedAt);

        builder.Property(a => a.LastMovedFrom)
            .HasMaxLength(200);

        builder.Property(a => a.LastMovedTo)
            .HasMaxLength(200);

        builder.Property(a => a.ActiveWaybillId);

        builder.Property(a => a.AssignedAt)
            .IsRequired();

        // Indexes
        builder.HasIndex(a => a.OrganizationId);
        builder.HasIndex(a => a.LayoutId);
        builder.HasIndex(a => a.RollingStockId);
        // Both composite indexes start with LayoutId, so a query for one layout's equipment by
        // status or by train symbol can seek on both columns.
        builder.HasIndex(a => new { a.LayoutId, a.Status });
        builder.HasIndex(a => new { a.LayoutId, a.AssignedTrainSymbol });
        builder.HasIndex(a => a.CurrentIndustryId);

        // Unique constraint: Equipment can only be assigned once per layout
        builder.HasIndex(a => new { a.LayoutId, a.RollingStockId })
            .IsUnique();

        // Relationships
        builder.HasOne<Organization>()
            .WithMany()
            .HasForeignKey(a => a.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasOne(a => a.Layout)
            .WithMany(l => l.EquipmentAssignments)
            .HasForeignKey(a => a.LayoutId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(a => a.RollingStock)
            .WithMany()
            .HasForeignKey(a => a.RollingStockId)
            .OnDelete(DeleteBehavior.Restrict);

        // SetNull needs CurrentIndustryId to be nullable; deleting an industry keeps the
        // assignment but leaves it with no current industry.
        builder.HasOne(a => a.CurrentIndustry)
            .WithMany()
            .HasForeignKey(a => a.CurrentIndustryId)
            .OnDelete(DeleteBehavior.SetNull);
    }
}
