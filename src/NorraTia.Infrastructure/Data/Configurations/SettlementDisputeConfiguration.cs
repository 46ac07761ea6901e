/*
 * Maps settlement disputes to the SettlementDisputes table in the dbo schema. Each dispute records
 * which organization raised it against which line item and batch, and which organization owns that
 * batch. Reason and Status are plain bounded strings rather than enum conversions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Economy;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for SettlementDispute entity
/// </summary>
public class SettlementDisputeConfiguration : BaseEntityConfiguration<SettlementDispute>
{
    public override void Configure(EntityTypeBuilder<SettlementDispute> builder)
    {
        base.Configure(builder);

        builder.ToTable("SettlementDisputes", "dbo");

        // Properties
        builder.Property(e => e.IssSettlementLineItemId).IsRequired();
        builder.Property(e => e.IssSettlementBatchId).IsRequired();
        builder.Property(e => e.RaisedByOrganizationId).IsRequired();
        builder.Property(e => e.BatchOwnerOrganizationId).IsRequired();
        builder.Property(e => e.Reason).IsRequired().HasMaxLength(50);
        builder.Property(e => e.Note).HasMaxLength(1000);
        builder.Property(e => e.Status).IsRequired().HasMaxLength(20);
        builder.Property(e => e.RaisedAt).IsRequired();
        builder.Property(e => e.ResolvedBy).HasMaxLength(450);
        builder.Property(e => e.ResolutionNote).HasMaxLength(1000);

        // Indexes
        builder.HasIndex(e => e.PublicId)
               .IsUnique()
               .HasFilter("[DeletedAt] IS NULL");

        // These filtered indexes let each side list its live disputes: by batch and status, by
        // line item, and by raising or owning organization with status.
        builder.HasIndex(e => new { e.IssSettlementBatchId, e.Status })
               .HasFilter("[DeletedAt] IS NULL");
        // The index is not unique, so one line item can carry several disputes.
        builder.HasIndex(e => e.IssSettlementLineItemId)
               .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.RaisedByOrganizationId, e.Status })
               .HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.BatchOwnerOrganizationId, e.Status })
               .HasFilter("[DeletedAt] IS NULL");
    }
}
