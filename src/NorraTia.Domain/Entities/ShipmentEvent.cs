using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A single immutable entry in a shipment's append-only event log. Rows are
/// append-only: there is deliberately no Update or Delete method — a correction
/// is recorded as a new event, never a mutation of an existing one. The
/// Layout/OpsSession/Node links are optional.
/// </summary>
public class ShipmentEvent : BaseEntity
{
    /// <summary>
    /// Each event belongs to one shipment; Sequence orders events within that shipment.
    /// </summary>
    public Guid ShipmentId { get; private set; }

    /// <summary>Per-shipment ordering key, starting at 1.</summary>
    public int Sequence { get; private set; }

    public DateTime OccurredAt { get; private set; }

    public ShipmentEventType EventType { get; private set; }

    public Guid OrganizationId { get; private set; }

    public Guid? LayoutId { get; private set; }

    public Guid? OpsSessionId { get; private set; }

    public Guid? NodeId { get; private set; }

    public string? Payload { get; private set; }

    private ShipmentEvent() { }

    /// <summary>
    /// Sequence must be 1 or more; nothing here checks that it follows the previous event or is
    /// unique.
    /// </summary>
    public static ShipmentEvent Create(
        Guid shipmentId,
        int sequence,
        ShipmentEventType eventType,
        Guid organizationId,
        DateTime? occurredAt = null,
        Guid? layoutId = null,
        Guid? opsSessionId = null,
        Guid? nodeId = null,
        string? payload = null,
        string? createdBy = null)
    {
        if (shipmentId == Guid.Empty)
            throw new ArgumentException("ShipmentId is required", nameof(shipmentId));
        if (sequence < 1)
            throw new ArgumentException("Sequence must be >= 1", nameof(sequence));
        if (organizationId == Guid.Empty)
            throw new ArgumentException("OrganizationId is required", nameof(organizationId));

        // Missing time defaults to now; past times are allowed so late events can be back-dated.
        var resolvedOccurredAt = occurredAt ?? DateTime.UtcNow;
        // Allows up to 5 minutes ahead, e.g. 12:04 passes at 12:00 UTC but 12:06 throws; compared
        // as raw DateTime ticks, so callers should pass UTC.
        if (resolvedOccurredAt > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException("OccurredAt cannot be more than 5 minutes in the future", nameof(occurredAt));

        return new ShipmentEvent
        {
            ShipmentId = shipmentId,
            Sequence = sequence,
            EventType = eventType,
            OrganizationId = organizationId,
            OccurredAt = resolvedOccurredAt,
            LayoutId = layoutId,
            OpsSessionId = opsSessionId,
            NodeId = nodeId,
            Payload = string.IsNullOrWhiteSpace(payload) ? null : payload.Trim(),
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }
}
