using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// The capstone entity — the single highest-leverage table in the entire
/// v9.0+ roadmap. One point in a container's
/// lifetime: <c>OccurredAt</c>, a <c>Mode</c> (rail/vessel/truck/port), the
/// <c>Node</c> it refers to — exactly ONE node field per row, per mode, NEVER a
/// blended/averaged coordinate — the vessel or chassis carrying it, and a
/// <c>LoadStatus</c>. <c>ContainerHandoff</c> (68-04) derives its load-state delta
/// directly from consecutive rows of this log.
/// </summary>
public class ContainerLocation : BaseEntity
{
    /// <summary>
    /// No Guid.Empty allowed; every row belongs to one container.
    /// </summary>
    public Guid ContainerId { get; private set; }

    /// <summary>
    /// Monotonic within a container — the ordered log. Assigned by the caller
    /// (next value after the container's last recorded row), NOT a DB identity
    /// column — mirrors <c>CarLoadEvent.SequenceNumber</c>.
    /// </summary>
    public int Sequence { get; private set; }

    /// <summary>
    /// Defaults to now; at most 5 minutes ahead is tolerated.
    /// </summary>
    public DateTime OccurredAt { get; private set; }

    /// <summary>Which facet the co-occurring field picture refers to.</summary>
    public ContainerLocationMode Mode { get; private set; }

    /// <summary>
    /// The node a location row refers to. Relational FK-by-ID to the live
    /// <c>SupplyChainNode</c> table (d-68-47). EXACTLY ONE of NodeId/VesselId/
    /// ChassisId is populated per row (design-review hardening) — never a
    /// blended/averaged coordinate, which would be meaningless physically:
    /// a facility at rest, a mid-ocean vessel, and a moving truck chassis do
    /// not share a dimensionality.
    /// </summary>
    public Guid? NodeId { get; private set; }

    /// <summary>
    /// Design-review hardening (2026-05-20): the vessel/chassis-on-node FK
    /// (d-68-61, no 68-05 production reader) was dangling (no resolvable node)
    /// and nullable (a row could carry NEITHER node NOR vessel/chassis). This
    /// kind anchors it to the SAME <c>SupplyChainNode</c> table NodeId targets
    /// (relational, FK-by-ID per d-68-47, no raw lat/lon); this TYPE column
    /// disambiguates WHICH kind of node id ConveyanceEntityId refers to
    /// (vessel/chassis are themselves instances of the node taxonomy — still a
    /// relational edge, no geo). Both columns NULL when the container is at the
    /// rest-node anchored by NodeId; both set together otherwise (the one
    /// populated field per the exactly-one rule).
    /// </summary>
    public string? ConveyanceEntityType { get; private set; }

    /// <summary>
    /// Set only together with ConveyanceEntityType; Guid.Empty counts as unset.
    /// </summary>
    public Guid? ConveyanceEntityId { get; private set; }

    /// <summary>
    /// <c>Loaded</c>/<c>Empty</c> only (d-68-53/d-68-54) — the order's own
    /// intent progress stays on <c>ShipmentOrder.Status</c>, never split here.
    /// </summary>
    public ContainerLoadStatus LoadStatus { get; private set; }

    /// <summary>
    /// Cross-ref into <c>ShipmentOrder</c> (68-03) — free-form Guid, empty leaves
    /// it NULL.
    /// </summary>
    public Guid? ShipmentId { get; private set; }

    /// <summary>
    /// Private so EF Core can materialise rows; new rows go through Create.
    /// </summary>
    private ContainerLocation() { } // For EF Core

    public static ContainerLocation Create(
        Guid containerId,
        int sequence,
        ContainerLocationMode mode,
        ContainerLoadStatus loadStatus,
        DateTime? occurredAt = null,
        Guid? nodeId = null,
        string? conveyanceEntityType = null,
        Guid? conveyanceEntityId = null,
        Guid? shipmentId = null,
        string? createdBy = null)
    {
        if (containerId == Guid.Empty)
            throw new ArgumentException("ContainerId is required", nameof(containerId));

        // Sequences start at 1; Create does not check gaps or duplicates against earlier rows.
        if (sequence < 1)
            throw new ArgumentException("Sequence must be >= 1", nameof(sequence));

        var occurredAtValue = occurredAt ?? DateTime.UtcNow;
        if (occurredAtValue > DateTime.UtcNow.AddMinutes(5))
            throw new ArgumentException(
                "OccurredAt cannot be more than 5 minutes in the future", nameof(occurredAt));

        var hasConveyanceType = !string.IsNullOrWhiteSpace(conveyanceEntityType);
        var hasConveyanceId = conveyanceEntityId is not null && conveyanceEntityId.Value != Guid.Empty;
        // Type and id must both be present or both absent, e.g. a type with an empty Guid is
        // refused.
        if (hasConveyanceType != hasConveyanceId)
            throw new ArgumentException(
                "ConveyanceEntityType and ConveyanceEntityId must both be set or both NULL",
                nameof(conveyanceEntityType));

        // Length is measured after trimming, and the trimmed value is what gets stored.
        if (hasConveyanceType && conveyanceEntityType!.Trim().Length > 50)
            throw new ArgumentException(
                "ConveyanceEntityType exceeds 50 characters", nameof(conveyanceEntityType));

        // A non-empty shipment on an Empty container is refused; Guid.Empty is treated as no
        // shipment and stored as null.
        if (loadStatus == ContainerLoadStatus.Empty
            && shipmentId is not null && shipmentId.Value != Guid.Empty)
            throw new ArgumentException(
                "Empty containers cannot reference a shipment", nameof(shipmentId));

        // NodeId is stored as given and not cross-checked against the conveyance fields.
        return new ContainerLocation
        {
            ContainerId = containerId,
            Sequence = sequence,
            OccurredAt = occurredAtValue,
            Mode = mode,
            NodeId = nodeId,
            ConveyanceEntityType = hasConveyanceType ? conveyanceEntityType!.Trim() : null,
            ConveyanceEntityId = hasConveyanceId ? conveyanceEntityId : null,
            LoadStatus = loadStatus,
            ShipmentId = shipmentId is not null && shipmentId.Value != Guid.Empty
                ? shipmentId
                : null,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }
}
