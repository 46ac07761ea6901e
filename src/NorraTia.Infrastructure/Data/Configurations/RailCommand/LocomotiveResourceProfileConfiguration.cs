using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core entity configuration for <see cref="LocomotiveResourceProfile"/>.
/// Table: <c>LocomotiveResourceProfiles</c>.
/// </summary>
public class LocomotiveResourceProfileConfiguration : BaseEntityConfiguration<LocomotiveResourceProfile>
{
    public override void Configure(EntityTypeBuilder<LocomotiveResourceProfile> builder)
    {
        base.Configure(builder);

        builder.ToTable("LocomotiveResourceProfiles");

        // ── Properties ─────────────────────────────────────────────────
        builder.Property(p => p.OrganizationId)
            .IsRequired();

        // Not unique alone: the same rolling stock may hold one live row per resource type.
        builder.Property(p => p.RollingStockId)
            .IsRequired();

        // Stored as the enum name rather than its number, so renaming an enum member changes what
        // existing rows must match; names longer than 50 characters will not fit.
        builder.Property(p => p.ResourceType)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        // Precision 18, scale 2 keeps two decimals, so a burn rate of 12.345 is stored as 12.35 or
        // 12.34 depending on provider rounding.
        builder.Property(p => p.Capacity)
            .HasPrecision(18, 2);

        builder.Property(p => p.BurnPer100Miles)
            .HasPrecision(18, 2);

        // ── Indexes ─────────────────────────────────────────────────────
        // Side lookup for org-scoped queries.
        builder.HasIndex(p => p.OrganizationId)
            .HasDatabaseName("IX_LocomotiveResourceProfiles_OrganizationId");

        // Composite unique filtered for soft-deleted rows. A locomotive can
        // carry multiple resources (e.g. coal AND water), so the unique
        // constraint is on the (RollingStockId, ResourceType) pair.
        builder.HasIndex(p => new { p.RollingStockId, p.ResourceType })
            .IsUnique()
            .HasFilter($"[{nameof(LocomotiveResourceProfile.DeletedAt)}] IS NULL")
            .HasDatabaseName("UX_LocomotiveResourceProfiles_RollingStock_Resource");
    }
}
