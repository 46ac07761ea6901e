namespace NorraTia.Application.Interfaces;

/// <summary>
/// Complete switching context for AI switch list generation
/// Captures all information needed for realistic switching operations
/// </summary>
public record SwitchingContext
{
    public Guid LayoutId { get; init; }
    /// <summary>
    /// Defaults to empty rather than null, so an unset name shows up as an empty string.
    /// </summary>
    public string YardOrTrackName { get; init; } = string.Empty;
    public Domain.Enums.RailroadEra Era { get; init; }
    public DateTime GameTime { get; init; }
    public string? Weather { get; init; }

    // Engine and cut information
    public string? EngineId { get; init; }
    /// <summary>
    /// Independent of EngineId; nothing here keeps the two consistent.
    /// </summary>
    public bool EngineCoupledToCut { get; init; }
    /// <summary>
    /// Starts empty rather than null, so callers can enumerate without a null check; order in the
    /// list is not tied to PositionInCut.
    /// </summary>
    public List<SwitchCarInfo> Cut { get; init; } = new();

    // Track infrastructure
    public List<SwitchTrackInfo> Tracks { get; init; } = new();

    // Hand-throw switches
    public List<HandSwitchInfo> Switches { get; init; } = new();

    // Grade information (affects air brakes)
    public bool OnGrade { get; init; }
}

/// <summary>
/// Car information needed for switching (simplified version)
/// </summary>
public record SwitchCarInfo
{
    public string ReportingMark { get; init; } = string.Empty;
    public int PositionInCut { get; init; }
    public int WeightTons { get; init; }
    public bool HandbrakeSet { get; init; }
    public bool BlueFlagged { get; init; }
}

/// <summary>
/// Track information for switching operations
/// </summary>
public record SwitchTrackInfo
{
    public string TrackId { get; init; } = string.Empty;
    public string TrackName { get; init; } = string.Empty;
    public int CapacityCars { get; init; }
    public int CurrentCarCount { get; init; }
    public bool IsBlueFlagged { get; init; }

    /// <summary>
    /// Not clamped: goes negative when CurrentCarCount exceeds CapacityCars, e.g. capacity 8 with
    /// 10 cars gives -2; computed on each read, so it follows with-expressions.
    /// </summary>
    public int RemainingCapacityCars => CapacityCars - CurrentCarCount;
}

/// <summary>
/// Hand-throw switch information
/// </summary>
public record HandSwitchInfo
{
    public string SwitchId { get; init; } = string.Empty;
    public SwitchPosition Position { get; init; }
    public bool IsLocked { get; init; }
    public bool IsSpiked { get; init; }
    public string? NormalRoute { get; init; }
    public string? ReverseRoute { get; init; }
}

/// <summary>
/// Ground move types (non-switch list operations)
/// </summary>
public record GroundMoveRequest
{
    public GroundMoveType MoveType { get; init; }
    public string FromTrack { get; init; } = string.Empty;
    public string ToTrack { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to 1 when the initializer omits it; nothing here rejects zero or negative counts.
    /// </summary>
    public int CarCount { get; init; } = 1;
    public string? Notes { get; init; }
}
