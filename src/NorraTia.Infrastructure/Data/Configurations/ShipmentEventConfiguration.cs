using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configuration de l'entité ShipmentEvent.
/// Event store canonique pour EPOCH 5 v2 : chaque passage d'un colis à un
/// point opérationnel (scan, dépotage, prép départ, départ, arrivée, etc.)
/// est matérialisé ici, immuable et signé.
/// </summary>
public class ShipmentEventConfiguration : BaseEntityConfiguration<ShipmentEvent>
{
    /// <summary>
    /// Each event is keyed by its position in the shipment history. The unique index below gives
    /// each (ShipmentId, Sequence) pair only one row.
    /// </summary>
    public override void Configure(EntityTypeBuilder<ShipmentEvent> builder)
    {
        base.Configure(builder);

        builder.ToTable("ShipmentEvents", "dbo");

        builder.Property(e => e.ShipmentId)
            .IsRequired();

        builder.Property(e => e.Sequence)
            .IsRequired();

        builder.Property(e => e.OccurredAt)
            .IsRequired();

        // Stored as the enum name, limited to 50 characters. Renaming a member changes what
        // existing rows hold.
        builder.Property(e => e.EventType)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        builder.Property(e => e.OrganizationId)
            .IsRequired();

        builder.Property(e => e.LayoutId);

        builder.Property(e => e.OpsSessionId);

        builder.Property(e => e.NodeId);

        // No length limit is set here, so the column width is left to the provider.
        builder.Property(e => e.Payload);

        // Index unique — public identifier.
        builder.HasIndex(e => e.PublicId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        // Index unique — (ShipmentId, Sequence) : un seul event par
        // position dans l'histoire du colis.
        builder.HasIndex(e => new { e.ShipmentId, e.Sequence })
            .IsUnique()
            .HasDatabaseName("UQ_ShipmentEvents_ShipmentSeq");

        // Index non-unique — (OrganizationId, OccurredAt) : scope
        // multi-tenant + tri par date de survenue.
        builder.HasIndex(e => new { e.OrganizationId, e.OccurredAt })
            .HasDatabaseName("IX_ShipmentEvents_ByOrg");

        // Index non-unique — (EventType, OccurredAt) : agrégations globales
        // (portail settlement benchmark, projections analytiques).
        builder.HasIndex(e => new { e.EventType, e.OccurredAt })
            .HasDatabaseName("IX_ShipmentEvents_ByEventType");

        // Soft-deleted events are hidden from queries, but the (ShipmentId, Sequence) index above
        // has no [DeletedAt] filter. A deleted event still holds its sequence number, and reusing
        // that number fails on insert.
        builder.HasQueryFilter(e => e.DeletedAt == null);
    }
}
