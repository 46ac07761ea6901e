/*
 * Maps parts catalog entries on top of the base entity mapping and hides soft-deleted rows. A
 * global query filter drops any row whose DeletedAt is set, and the PublicId, PartCode and
 * Category indexes cover only rows where it is NULL.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for <see cref="MaintenancePartsCatalogEntry"/>. Schema-
/// qualifies the table as <c>dbo.MaintenancePartsCatalog</c>. Decimal precision on
/// EraAdjustmentFactor is decimal(7,4).
/// </summary>
public class MaintenancePartsCatalogEntryConfiguration : BaseEntityConfiguration<MaintenancePartsCatalogEntry>
{
    public override void Configure(EntityTypeBuilder<MaintenancePartsCatalogEntry> builder)
    {
        base.Configure(builder);

        builder.ToTable("MaintenancePartsCatalog", "dbo");

        builder.Property(e => e.PartCode)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(e => e.PartName)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(e => e.Category)
            .IsRequired()
            .HasMaxLength(50);

        builder.Property(e => e.BaseCostMicroCents)
            .IsRequired();

        // With decimal(7,4) there are four decimal places and three integer digits, so 1.2500 and
        // 999.9999 fit but 1000 does not.
        builder.Property(e => e.EraAdjustmentFactor)
            .IsRequired()
            .HasColumnType("decimal(7,4)");

        builder.Property(e => e.PreferredSupplier)
            .HasMaxLength(100);

        builder.Property(e => e.LeadTimeDays);

        builder.Property(e => e.Description)
            .HasMaxLength(500);

        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Because the unique index is filtered, the PartCode of a soft-deleted entry can be taken
        // again by a new live entry.
        builder.HasIndex(e => e.PartCode)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(e => e.Category)
            .HasFilter("[DeletedAt] IS NULL");

        // Normal queries never return soft-deleted entries; reading them needs IgnoreQueryFilters.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
