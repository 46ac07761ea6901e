using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

// ─── Turntable Domain ─────────────────────────────────────────────────────────

/// <summary>
/// Turntable (circular transfer table) definition.
/// A turntable consists of a central pivot, a bridge that spans it,
/// and multiple radial track positions around its perimeter.
/// The bridge rotates to align different tracks with approach tracks.
/// </summary>
public class TurntableDefinition
{
    /// <summary>
    /// Fresh Guid per instance unless one is set in the initializer.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// No default is given, so this is null unless set, unlike Name.
    /// </summary>
    public string Description { get; init; }

    // Geometry
    /// <summary>Block ID of the turntable bridge itself.</summary>
    public string BridgeBlockId { get; init; } = string.Empty;
    /// <summary>Length of the bridge in scale feet (determines clearance).</summary>
    public decimal BridgeLengthScaleFeet { get; init; } = 90m;
    /// <summary>Total addressable positions around the perimeter.</summary>
    public int TotalPositions { get; init; } = 36;
    /// <summary>Connected track positions: PositionIndex → ConnectedBlockId.</summary>
    public Dictionary<int, string> TrackPositions { get; init; } = new();

    // Kinematics
    /// <summary>Rotation time per position increment (ms).</summary>
    public int RotationTimePerPositionMs { get; init; } = 500;

    // Type
    /// <summary>False = turntable (360°), True = transfer table (sliding lateral).</summary>
    public bool IsTransferTable { get; init; }
}

/// <summary>
/// Runtime state of a turntable during UE5 play.
/// </summary>
public class TurntableState
{
    /// <summary>
    /// Links this state to a TurntableDefinition by its Id.
    /// </summary>
    public Guid TurntableId { get; init; }
    /// <summary>Current bridge alignment (position index, 0-based).</summary>
    public int CurrentPosition { get; init; }
    /// <summary>Where the bridge is rotating to (null = stationary at CurrentPosition).</summary>
    public int? TargetPosition { get; init; }
    /// <summary>True while rotation animation is in progress.</summary>
    public bool IsRotating { get; init; }
    /// <summary>True if locked (maintenance, not occupied, etc.).</summary>
    public bool IsLocked { get; init; }
    /// <summary>
    /// Only meaningful while IsLocked is true.
    /// </summary>
    public string? LockReason { get; init; }
    /// <summary>True while a train is on the bridge.</summary>
    public bool IsOccupied { get; init; }
    /// <summary>
    /// Only meaningful while IsOccupied is true.
    /// </summary>
    public Guid? OccupyingTrainId { get; init; }
    /// <summary>Which block is aligned for entry/exit (null if rotating).</summary>
    public string? AlignedBlockId { get; init; }
    /// <summary>0.0 = start of rotation, 1.0 = complete.</summary>
    public double RotationProgressPercent { get; init; }
    /// <summary>Estimated remaining rotation time in ms.</summary>
    public int EstimatedRemainingMs { get; init; }
    /// <summary>Direction of current rotation.</summary>
    public RotationDirection RotationDirection { get; init; }
}

/// <summary>
/// A planned move between two track positions, with the step count and time worked out in advance.
/// </summary>
public class TurntableRouteResult
{
    public int FromTrackIndex { get; init; }
    public int ToTrackIndex { get; init; }
    /// <summary>
    /// With 36 positions the shorter way round is never more than 18 steps, which Direction
    /// records.
    /// </summary>
    public int PositionsToRotate { get; init; }
    public RotationDirection Direction { get; init; }
    public int EstimatedTimeMs { get; init; }
    public string FromBlockId { get; init; } = string.Empty;
    public string ToBlockId { get; init; } = string.Empty;
}
