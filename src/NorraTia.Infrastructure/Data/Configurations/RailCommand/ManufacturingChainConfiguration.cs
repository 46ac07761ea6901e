/*
 * Maps manufacturing chains to the ManufacturingChains table, with required links to an
 * organization, layout and graph node, a name of up to 200 characters, timing and storage
 * settings, enum settings stored as text, and lookup indexes. The base configuration runs first,
 * and these table-specific rules are added on top of it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core entity configuration for <see cref="ManufacturingChain"/>.
/// Table: <c>ManufacturingChains</c>.
/// </summary>
public class ManufacturingChainConfiguration : BaseEntityConfiguration<ManufacturingChain>
{
    public override void Configure(EntityTypeBuilder<ManufacturingChain> builder)
    {
        base.Configure(builder);

        builder.ToTable("ManufacturingChains");

        // ── Properties ─────────────────────────────────────────────────
        builder.Property(m => m.OrganizationId).IsRequired();
        builder.Property(m => m.LayoutId).IsRequired();
        builder.Property(m => m.GraphNodeId).IsRequired();
        builder.Property(m => m.Name).IsRequired().HasMaxLength(200);

        builder.Property(m => m.SettlementDelay).IsRequired();
        builder.Property(m => m.StorageCap);

        // HasConversion<string> stores the enum member name instead of its number, so every name
        // must fit in 20 characters. Variation is required, while either era bound may be left
        // empty.
        builder.Property(m => m.Variation)
            .HasConversion<string>()
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(m => m.EarliestEra)
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(m => m.LatestEra)
            .HasConversion<string>()
            .HasMaxLength(20);

        // ── Indexes ─────────────────────────────────────────────────────
        // Side lookup for org-scoped queries.
        builder.HasIndex(m => m.OrganizationId)
            .HasDatabaseName("IX_ManufacturingChains_OrganizationId");

        // These indexes are not unique and are filtered to live rows, so soft-deleted chains are
        // left out of them; nameof keeps the filter text matched to the DeletedAt property name.
        builder.HasIndex(m => m.LayoutId)
            .HasFilter($"[{nameof(ManufacturingChain.DeletedAt)}] IS NULL")
            .HasDatabaseName("IX_ManufacturingChains_LayoutId");

        builder.HasIndex(m => m.GraphNodeId)
            .HasFilter($"[{nameof(ManufacturingChain.DeletedAt)}] IS NULL")
            .HasDatabaseName("IX_ManufacturingChains_GraphNodeId");
    }
}
