/*
 * Data contracts for a switchboard: symbol types, custom image symbols, per-element track colour
 * rules, connector shapes, and the saved state of controls, timers, routes and locks.
 * SwitchboardStateData groups the four state-entry lists. SwitchboardSnapshot wraps one of them
 * with a name and creation time, and SwitchboardSnapshotInfo carries the name, time and a count
 * for each list. SwitchboardRestoreResult reports how many entries of each kind were restored. All
 * members are init-only, so values are fixed once the object initializer runs.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

// ============================================================================
// Symbol Types
// ============================================================================

public class SwitchboardSymbolType
{
    public string TypeId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    /// <summary>
    /// Medium is the default size, and rotation is allowed but flipping is not unless the
    /// initializer says otherwise.
    /// </summary>
    public SwitchboardSymbolSize DefaultSize { get; init; } = SwitchboardSymbolSize.Medium;
    public bool SupportsRotation { get; init; } = true;
    public bool SupportsFlip { get; init; }
    public string? SvgTemplate { get; init; }
}

public class CustomSymbolDefinition
{
    /// <summary>
    /// Guid.NewGuid runs for each new instance, and a value given in the initializer replaces it.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string? Category { get; init; }

    /// <summary>Base64-encoded image bytes.</summary>
    public string ImageDataBase64 { get; init; } = string.Empty;

    /// <summary>MIME type: e.g. "image/png", "image/svg+xml".</summary>
    public string ImageMimeType { get; init; } = "image/png";

    /// <summary>
    /// Both stay 0 unless set, and nothing here ties them to the size of the image bytes.
    /// </summary>
    public int WidthPx { get; init; }
    public int HeightPx { get; init; }

    /// <summary>Grid columns to span.</summary>
    public int GridSpanColumns { get; init; } = 1;

    /// <summary>Grid rows to span.</summary>
    public int GridSpanRows { get; init; } = 1;
}

public class TrackColorRule
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string ElementId { get; init; } = string.Empty;
    public TrackColorState State { get; init; }
    /// <summary>
    /// Hex colour string that defaults to white; its format is not validated here.
    /// </summary>
    public string Color { get; init; } = "#FFFFFF";
}

// ============================================================================
// Connector API Contracts
// ============================================================================

public class ConnectorRequest
{
    /// <summary>
    /// Grid coordinates of both ends. ConnectorPair repeats these fields and adds an Id.
    /// </summary>
    public int SourceRow { get; init; }
    public int SourceColumn { get; init; }
    public int TargetRow { get; init; }
    public int TargetColumn { get; init; }
    public string Label { get; init; } = string.Empty;
    public string? ConnectedBlockId { get; init; }
}

public class ConnectorPair
{
    /// <summary>
    /// Same fields as ConnectorRequest plus a generated Id, so each stored pair has its own
    /// identity.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public int SourceRow { get; init; }
    public int SourceColumn { get; init; }
    public int TargetRow { get; init; }
    public int TargetColumn { get; init; }
    public string Label { get; init; } = string.Empty;
    public string? ConnectedBlockId { get; init; }
}

// ============================================================================
// Switchboard State
// ============================================================================

public class SwitchboardStateData
{
    /// <summary>
    /// Each list starts empty, so a newly built instance can be iterated without null checks.
    /// </summary>
    public List<ControlStateEntry> ControlStates { get; init; } = new();
    public List<TimerStateEntry> TimerStates { get; init; } = new();
    public List<RouteStateEntry> RouteStates { get; init; } = new();
    public List<LockStateEntry> LockStates { get; init; } = new();
}

public class ControlStateEntry
{
    public Guid ControlId { get; init; }
    public string ControlName { get; init; } = string.Empty;
    public bool IsOn { get; init; }
    /// <summary>
    /// All value fields sit on one entry and default to 0, false or the enum's zero value when not
    /// set.
    /// </summary>
    public int RotaryPosition { get; init; }
    public decimal SliderValue { get; init; }
    public int CounterValue { get; init; }
    public bool IsLocked { get; init; }
    public IndicatorState IndicatorState { get; init; }
}

public class TimerStateEntry
{
    public string TimerName { get; init; } = string.Empty;
    public bool IsRunning { get; init; }
    /// <summary>
    /// Milliseconds as a double, so 1500 means one and a half seconds left.
    /// </summary>
    public double RemainingTimeMs { get; init; }
    public int FireCount { get; init; }
}

public class RouteStateEntry
{
    public string RouteId { get; init; } = string.Empty;
    public RouteStatus Status { get; init; }
    public bool IsFleeting { get; init; }
}

public class LockStateEntry
{
    public string ElementId { get; init; } = string.Empty;
    public LockType LockType { get; init; }
    public string? Reason { get; init; }
    public string? RouteId { get; init; }
}

// ============================================================================
// Snapshots
// ============================================================================

public class SwitchboardSnapshot
{
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>
    /// Stamped with the current UTC time at construction unless set. SwitchboardSnapshotInfo has no
    /// such default, so its time stays DateTime.MinValue when unset.
    /// </summary>
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
    public SwitchboardStateData Data { get; init; } = new();
}

public class SwitchboardSnapshotInfo
{
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    /// <summary>
    /// One count for each list kind in SwitchboardStateData; the record only stores them and does
    /// not compute them.
    /// </summary>
    public int ControlCount { get; init; }
    public int TimerCount { get; init; }
    public int RouteCount { get; init; }
    public int LockCount { get; init; }
}

public class SwitchboardRestoreResult
{
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
    public int ControlsRestored { get; init; }
    public int TimersRestored { get; init; }
    public int RoutesRestored { get; init; }
    public int LocksRestored { get; init; }

    /// <summary>
    /// All counts are optional and default to 0. For example, Ok(controls: 3) reports success with
    /// 3 controls and 0 timers, routes and locks.
    /// </summary>
    public static SwitchboardRestoreResult Ok(int controls = 0, int timers = 0, int routes = 0, int locks = 0)
        => new() { Success = true, ControlsRestored = controls, TimersRestored = timers, RoutesRestored = routes, LocksRestored = locks };

    /// <summary>
    /// Sets Success to false and leaves every restored count at 0.
    /// </summary>
    public static SwitchboardRestoreResult Fail(string error)
        => new() { Success = false, ErrorMessage = error };
}
