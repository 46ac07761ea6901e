namespace NorraTia.Application.Interfaces;

using NorraTia.Domain.Enums;

/// <summary>
/// Occupancy state of a single block.
/// </summary>
public class BlockOccupancyInfo
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a block built without an ID still carries a
    /// non-null key.
    /// </summary>
    public string BlockId { get; init; } = string.Empty;

    /// <summary>
    /// Whether the block has any detected occupancy (physical OR virtual).
    /// </summary>
    public bool IsOccupied { get; init; }

    /// <summary>
    /// Source of occupancy detection.
    /// </summary>
    public OccupancySource Source { get; init; }

    /// <summary>
    /// Whether physically occupied (hardware sensor).
    /// </summary>
    public bool IsPhysicallyOccupied { get; init; }

    /// <summary>
    /// Whether virtually occupied (GPS projection).
    /// </summary>
    public bool IsVirtuallyOccupied { get; init; }

    /// <summary>
    /// Train ID occupying this block (if known).
    /// </summary>
    public Guid? OccupyingTrainId { get; init; }

    /// <summary>
    /// Train name/number occupying this block (if known).
    /// </summary>
    public string? OccupyingTrainName { get; init; }
    
    /// <summary>
    /// Progress of train along block (0-1) if occupied.
    /// </summary>
    public float TrainProgress { get; init; }

    /// <summary>
    /// Three-state occupancy: Empty (no train), Occupied (train present),
    /// LockedOccupied (sensor relay lost — block assumed occupied as fail-safe).
    /// </summary>
    public BlockOccupancyState State { get; init; }

    /// <summary>
    /// Whether this block is currently reserved for an approaching train.
    /// </summary>
    public bool IsReserved { get; init; }

    /// <summary>
    /// When the last state change was applied.
    /// </summary>
    public DateTime LastStateChange { get; init; }
}

/// <summary>
/// Approach state of a block — whether a train is heading toward it.
/// </summary>
public class BlockApproachState
{
    /// <summary>
    /// Defaults to empty, matching the other block models, so lookups by ID never meet null.
    /// </summary>
    public string BlockId { get; init; } = string.Empty;

    /// <summary>
    /// Whether a train is currently approaching this block.
    /// </summary>
    public bool IsApproaching { get; init; }

    /// <summary>
    /// Estimated time of arrival for the approaching train.
    /// </summary>
    public TimeSpan? EstimatedArrival { get; init; }

    /// <summary>
    /// IDs of blocks that are approaching this block (train in one of those blocks travelling toward it).
    /// </summary>
    public List<string> ApproachingFromBlockIds { get; init; } = new();
}

/// <summary>
/// Reservation state of a block.
/// </summary>
public class BlockReservationInfo
{
    /// <summary>
    /// Defaults to empty like the other block models; pair it with the matching occupancy entry by
    /// this ID.
    /// </summary>
    public string BlockId { get; init; } = string.Empty;

    /// <summary>
    /// Whether the block is reserved for an approaching train.
    /// </summary>
    public bool IsReserved { get; init; }

    /// <summary>
    /// Train ID that holds the reservation.
    /// </summary>
    public Guid? ReservedByTrainId { get; init; }

    /// <summary>
    /// When the reservation was granted.
    /// </summary>
    public DateTime? ReservedAt { get; init; }
}

/// <summary>
/// Complete occupancy snapshot for a layout (all blocks at a point in time).
/// </summary>
public class BlockOccupancySnapshot
{
    /// <summary>
    /// A snapshot belongs to one layout, so every entry in BlockStates should describe a block of
    /// this layout.
    /// </summary>
    public Guid LayoutId { get; init; }
    /// <summary>
    /// The single capture moment for the whole list; each block's own LastStateChange may be
    /// earlier.
    /// </summary>
    public DateTime CapturedAt { get; init; }
    /// <summary>
    /// Starts as an empty list, so a layout with no blocks yields an empty snapshot rather than
    /// null.
    /// </summary>
    public List<BlockOccupancyInfo> BlockStates { get; init; } = new();
}
