namespace NorraTia.Application.Interfaces;

/// <summary>
/// Request to start an auto-train run.
/// </summary>
public class AutoTrainRequest
{
    /// <summary>Human-readable name for the run.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Starting block (the first block the train is placed in).</summary>
    public string StartBlockId { get; init; } = string.Empty;

    /// <summary>Steps to execute in order.</summary>
    public List<AutoTrainStep> Steps { get; init; } = new();

    /// <summary>DCC address for loco factory (optional — uses virtual train ID if unset).</summary>
    public int? DccAddress { get; init; }

    /// <summary>Maximum track speed MPH (same as VirtualTrainLocomotive.MaxSpeedMph).</summary>
    public int MaxSpeedMph { get; init; } = 40;

    /// <summary>Acceleration rate MPH per second (same as VirtualTrainLocomotive.AccelerationRate).</summary>
    public decimal AccelerationRate { get; init; } = 2.0m;

    /// <summary>Deceleration rate MPH per second (same as VirtualTrainLocomotive.DecelerationRate).</summary>
    public decimal DecelerationRate { get; init; } = 3.0m;

    /// <summary>Priority for dispatcher queue ordering (lower = higher priority).</summary>
    public int Priority { get; init; } = 100;

    /// <summary>If true, loop back to first step after last completes.</summary>
    public bool LoopSchedule { get; init; } = false;
}

/// <summary>
/// A single step in an auto-train schedule.
/// </summary>
public class AutoTrainStep
{
    /// <summary>Type of action to execute.</summary>
    public AutoTrainStepType StepType { get; init; }

    /// <summary>Target block ID for Move steps.</summary>
    public string? TargetBlockId { get; init; }

    /// <summary>Target speed for SpeedChange steps (MPH).</summary>
    public int? SpeedMph { get; init; }

    /// <summary>Wait duration for Wait steps (seconds).</summary>
    public int? WaitDurationSeconds { get; init; }
}

/// <summary>
/// Handle returned when an auto-train is started.
/// </summary>
public class AutoTrainHandle
{
    public Guid AutoTrainId { get; init; }
    public Guid VirtualTrainId { get; init; }
    /// <summary>
    /// When false, ErrorMessage says why and both identifiers should not be used.
    /// </summary>
    public bool Success { get; init; }
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Status of a running auto-train (read-only snapshot).
/// </summary>
public class AutoTrainStatus
{
    public Guid AutoTrainId { get; init; }
    public Guid VirtualTrainId { get; init; }
    public AutoTrainExecutionState State { get; init; }
    /// <summary>
    /// Zero-based into a schedule of TotalSteps entries; with LoopSchedule it returns to zero after
    /// the last step.
    /// </summary>
    public int CurrentStepIndex { get; init; }
    public int TotalSteps { get; init; }
    public string CurrentBlockId { get; init; } = string.Empty;
    /// <summary>
    /// Null when the current step has no block target, such as a Wait or SpeedChange step.
    /// </summary>
    public string? TargetBlockId { get; init; }
    public int CurrentSpeedMph { get; init; }
    public int TargetSpeedMph { get; init; }
    /// <summary>
    /// Null outside a Wait step; decimal so a countdown can show fractions of a second.
    /// </summary>
    public decimal? WaitRemainingSeconds { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Blocks held for this train at snapshot time; other trains should not enter them.
    /// </summary>
    public List<string> ReservedBlockIds { get; init; } = new();
}

/// <summary>
/// A potential conflict between two auto-train schedules.
/// </summary>
public class AutoTrainConflict
{
    public AutoTrainConflictType ConflictType { get; init; }
    /// <summary>
    /// The order of Train1Id and Train2Id carries no meaning.
    /// </summary>
    public Guid Train1Id { get; init; }
    public Guid Train2Id { get; init; }
    /// <summary>
    /// Null for conflict types not tied to a single block.
    /// </summary>
    public string? ConflictBlockId { get; init; }
    public string Description { get; init; } = string.Empty;
}
