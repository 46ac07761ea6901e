using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core entity configuration for <see cref="OperationsRouteLocation"/>.
/// Table: <c>OperationsRouteLocations</c>.
/// An ordered stop on an <see cref="OperationsRoute"/>; child of the route
/// aggregate, cascade-deleted with it.
/// </summary>
public class OperationsRouteLocationConfiguration : BaseEntityConfiguration<OperationsRouteLocation>
{
    public override void Configure(EntityTypeBuilder<OperationsRouteLocation> builder)
    {
        base.Configure(builder);

        builder.ToTable("OperationsRouteLocations");

        // ── Properties ─────────────────────────────────────────────────
        builder.Property(l => l.OrganizationId)
            .IsRequired();

        // Foreign key to the owning route, configured through the route's Locations navigation.
        builder.Property(l => l.OperationsRouteId)
            .IsRequired();

        // Required; one location can sit on many routes, so this column is not unique.
        builder.Property(l => l.OperationsLocationId)
            .IsRequired();

        // ── Indexes ─────────────────────────────────────────────────────
        // Side lookup for org-scoped queries.
        builder.HasIndex(l => l.OrganizationId)
            .HasDatabaseName("IX_OperationsRouteLocations_OrganizationId");

        // Stop order within a route is unique per live row.
        builder.HasIndex(l => new { l.OperationsRouteId, l.Sequence })
            .IsUnique()
            .HasFilter($"[{nameof(OperationsRouteLocation.DeletedAt)}] IS NULL")
            .HasDatabaseName("UX_OperationsRouteLocations_Route_Sequence");

        // A location can appear on many routes; index for back-reference
        // lookups by location.
        builder.HasIndex(l => l.OperationsLocationId)
            .HasFilter($"[{nameof(OperationsRouteLocation.DeletedAt)}] IS NULL")
            .HasDatabaseName("IX_OperationsRouteLocations_OperationsLocationId");
    }
}
