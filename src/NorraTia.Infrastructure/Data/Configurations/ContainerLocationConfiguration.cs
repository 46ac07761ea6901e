using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for the append-only ContainerLocation event log.
/// (ContainerId, Sequence) unique key prevents per-container sequence collisions.
/// Shipment integration: ShipmentId indexed for "all MOVE events on shipment X" queries.
/// </summary>
public class ContainerLocationConfiguration : BaseEntityConfiguration<ContainerLocation>
{
    public override void Configure(EntityTypeBuilder<ContainerLocation> builder)
    {
        base.Configure(builder);

        builder.ToTable("ContainerLocations", schema: "dbo");

        builder.Property(e => e.ContainerId).IsRequired();
        // Sequence is scoped to one container, so two containers can both have sequence 1.
        builder.Property(e => e.Sequence).IsRequired();
        builder.Property(e => e.OccurredAt).IsRequired();
        builder.Property(e => e.Mode).IsRequired().HasConversion<string>().HasMaxLength(10);
        builder.Property(e => e.NodeId);
        builder.Property(e => e.ConveyanceEntityType).HasMaxLength(50);
        builder.Property(e => e.ConveyanceEntityId);
        // Holds enum names of up to 11 characters.
        builder.Property(e => e.LoadStatus).IsRequired().HasConversion<string>().HasMaxLength(11);
        builder.Property(e => e.ShipmentId);

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");

        // Per-container per-sequence unique key (NOT global sequential).
        builder.HasIndex(e => new { e.ContainerId, e.Sequence })
            .IsUnique()
            .HasDatabaseName("UQ_ContainerLocations_ContainerSeq");

        // Shipment-event index for "all MOVE events on shipment X" queries.
        builder.HasIndex(e => e.ShipmentId)
            .HasFilter("[DeletedAt] IS NULL AND [ShipmentId] IS NOT NULL")
            .HasDatabaseName("IX_ContainerLocations_Shipment");

        // Mode + occurred-at index for fleet-wide "what modes have been used recently"
        // and filter-by-mode dashboards.
        builder.HasIndex(e => new { e.Mode, e.OccurredAt })
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("IX_ContainerLocations_Mode_OccurredAt");

        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
