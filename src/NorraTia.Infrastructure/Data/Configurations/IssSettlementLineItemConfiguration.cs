/*
 * Maps settlement line items to the dbo.IssSettlementLineItems table on top of the shared base
 * mapping. It adds required columns, length limits and indexes. Soft deletion runs through the
 * whole mapping: every index is filtered on DeletedAt IS NULL and a query filter hides deleted
 * rows, so a deleted line frees its unique keys for reuse.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class IssSettlementLineItemConfiguration : BaseEntityConfiguration<IssSettlementLineItem>
{
    public override void Configure(EntityTypeBuilder<IssSettlementLineItem> builder)
    {
        // The base mapping is applied first, so any later call here on the same property adds to
        // or replaces what the base set.
        base.Configure(builder);
        builder.ToTable("IssSettlementLineItems", "dbo");

        builder.Property(e => e.OrganizationId).IsRequired();
        builder.Property(e => e.IssSettlementBatchId).IsRequired();
        builder.Property(e => e.ShipmentReference).IsRequired().HasMaxLength(50);
        builder.Property(e => e.CommodityCode).IsRequired().HasMaxLength(20);
        builder.Property(e => e.GrossAmountMicroCents).IsRequired();
        builder.Property(e => e.NetAmountMicroCents).IsRequired();
        builder.Property(e => e.JunctionInterchangeFeeMicroCents).IsRequired();

        builder.Property(e => e.RuleAllocationJson);

        // Category is stored as its string form in a column named SettlementCategory, which holds
        // at most 20 characters.
        builder.Property(e => e.Category)
            .HasConversion<string>()
            .HasMaxLength(20)
            .HasColumnName("SettlementCategory");

        builder.Property(e => e.ShipmentLegId);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // A shipment reference may occur once per batch among live rows, so the same reference can
        // be added again after a soft delete.
        builder.HasIndex(e => new { e.IssSettlementBatchId, e.ShipmentReference })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.IssSettlementBatchId)
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => new { e.OrganizationId, e.CommodityCode })
            .HasFilter("[DeletedAt] IS NULL");

        // The extra null check keeps lines with no shipment leg out of this index.
        builder.HasIndex(e => e.ShipmentLegId)
            .HasFilter("[DeletedAt] IS NULL AND [ShipmentLegId] IS NOT NULL");

        // Normal queries never return soft-deleted rows; reading them needs IgnoreQueryFilters.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
