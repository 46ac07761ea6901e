/*
 * Maps organization-owned maintenance parts to the MaintenanceParts table on top of the shared
 * base mapping, which runs first. An organization cannot be deleted while it still has parts.
 * Every index here covers only rows whose DeletedAt is NULL, so soft-deleted parts add no entries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Entity Framework Core configuration for the MaintenancePart entity.
/// </summary>
public class MaintenancePartConfiguration : BaseEntityConfiguration<MaintenancePart>
{
    public override void Configure(EntityTypeBuilder<MaintenancePart> builder)
    {
        // The base mapping runs first, so any setting below that touches the same property or
        // table overrides it.
        base.Configure(builder);

        builder.ToTable("MaintenanceParts");

        builder.Property(mp => mp.OrganizationId)
            .IsRequired();

        builder.Property(mp => mp.PartName)
            .IsRequired()
            .HasMaxLength(255);

        builder.Property(mp => mp.PartNumber)
            .HasMaxLength(100);

        builder.Property(mp => mp.Quantity)
            .IsRequired();

        // HasPrecision(10, 2) keeps two decimal places and at most eight digits before the point,
        // so 12345678.99 fits but 123456789.00 does not.
        builder.Property(mp => mp.UnitCost)
            .IsRequired()
            .HasPrecision(10, 2);

        builder.Property(mp => mp.Supplier)
            .HasMaxLength(255);

        builder.Property(mp => mp.LowStockThreshold)
            .IsRequired();

        builder.Property(mp => mp.CurrentStock)
            .IsRequired();

        // IsLowStock gets no column, so it is neither saved nor loaded, and a LINQ query that
        // filters on it cannot be translated to SQL.
        builder.Ignore(mp => mp.IsLowStock);

        builder.Property(mp => mp.Notes)
            .HasMaxLength(2000);

        // Indexes over non-deleted parts only.
        builder.HasIndex(mp => mp.OrganizationId)
            .HasDatabaseName("IX_MaintenanceParts_OrganizationId_Active")
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(mp => new { mp.OrganizationId, mp.CurrentStock, mp.LowStockThreshold })
            .HasDatabaseName("IX_MaintenanceParts_LowStock")
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(mp => new { mp.PartName, mp.OrganizationId })
            .HasDatabaseName("IX_MaintenanceParts_PartName")
            .HasFilter("[DeletedAt] IS NULL");

        // The extra PartNumber IS NOT NULL condition keeps parts that have no part number out of
        // this index.
        builder.HasIndex(mp => new { mp.PartNumber, mp.OrganizationId })
            .HasDatabaseName("IX_MaintenanceParts_PartNumber")
            .HasFilter("[DeletedAt] IS NULL AND [PartNumber] IS NOT NULL");

        builder.HasOne(mp => mp.Organization)
            .WithMany()
            .HasForeignKey(mp => mp.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
