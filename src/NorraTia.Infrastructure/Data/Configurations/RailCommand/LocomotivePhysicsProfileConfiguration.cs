using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core entity configuration for <see cref="LocomotivePhysicsProfile"/>.
/// Table: <c>LocomotivePhysicsProfiles</c>.
/// </summary>
public class LocomotivePhysicsProfileConfiguration : BaseEntityConfiguration<LocomotivePhysicsProfile>
{
    /// <summary>
    /// Runs the shared base mapping before the table-specific rules, so settings below can override
    /// anything the base applies to the same properties.
    /// </summary>
    public override void Configure(EntityTypeBuilder<LocomotivePhysicsProfile> builder)
    {
        base.Configure(builder);

        builder.ToTable("LocomotivePhysicsProfiles");

        // ── Properties ─────────────────────────────────────────────────
        builder.Property(p => p.OrganizationId)
            .IsRequired();

        // Required, and together with the filtered unique index below, each rolling stock has at
        // most one live physics profile.
        builder.Property(p => p.RollingStockId)
            .IsRequired();

        // Precision 9, scale 4 allows five integer digits and four decimals, so the largest
        // storable value is 99999.9999; a fifth decimal place is rounded by the provider.
        builder.Property(p => p.AccelerationInertia)
            .HasPrecision(9, 4);

        builder.Property(p => p.DecelerationInertia)
            .HasPrecision(9, 4);

        builder.Property(p => p.BrakeCompensation)
            .HasPrecision(9, 4);

        builder.Property(p => p.MomentumFactor)
            .HasPrecision(9, 4);

        // ── Indexes ─────────────────────────────────────────────────────
        // Side lookup for org-scoped queries.
        builder.HasIndex(p => p.OrganizationId)
            .HasDatabaseName("IX_LocomotivePhysicsProfiles_OrganizationId");

        // Unique on RollingStockId, filtered for soft-deleted rows: at most
        // one live profile per piece of rolling stock.
        builder.HasIndex(p => p.RollingStockId)
            .IsUnique()
            .HasFilter($"[{nameof(LocomotivePhysicsProfile.DeletedAt)}] IS NULL")
            .HasDatabaseName("UX_LocomotivePhysicsProfiles_RollingStockId");
    }
}
