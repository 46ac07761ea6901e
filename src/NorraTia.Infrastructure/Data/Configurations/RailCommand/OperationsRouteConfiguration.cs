using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core entity configuration for <see cref="OperationsRoute"/>.
/// Table: <c>OperationsRoutes</c>.
/// Aggregate root carrying its ordered <see cref="OperationsRouteLocation"/>
/// stops; cascade-deletes them on removal.
/// </summary>
public class OperationsRouteConfiguration : BaseEntityConfiguration<OperationsRoute>
{
    public override void Configure(EntityTypeBuilder<OperationsRoute> builder)
    {
        base.Configure(builder);

        builder.ToTable("OperationsRoutes");

        // ── Properties ─────────────────────────────────────────────────
        builder.Property(r => r.OrganizationId)
            .IsRequired();

        builder.Property(r => r.LayoutId)
            .IsRequired();

        // Route names carry no unique index, so two live routes in one layout can share a name.
        builder.Property(r => r.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(r => r.Description)
            .HasMaxLength(1000);

        // ── Navigation / aggregate ─────────────────────────────────────
        builder.HasMany(r => r.Locations)
            .WithOne()
            .HasForeignKey(l => l.OperationsRouteId)
            .OnDelete(DeleteBehavior.Cascade);

        // ── Indexes ─────────────────────────────────────────────────────
        // Side lookup for org-scoped queries.
        builder.HasIndex(r => r.OrganizationId)
            .HasDatabaseName("IX_OperationsRoutes_OrganizationId");

        // Side lookup for layout-scoped queries.
        builder.HasIndex(r => r.LayoutId)
            .HasFilter($"[{nameof(OperationsRoute.DeletedAt)}] IS NULL")
            .HasDatabaseName("IX_OperationsRoutes_LayoutId");
    }
}
