using NorraTia.Application.Common;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Schedule execution request submitted to the engine.
/// </summary>
public class ScheduleExecutionRequest
{
    public string ScheduleId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Steps start in list order; CurrentStepIndex in the execution state indexes this list.
    /// </summary>
    public List<ScheduleExecutionStep> Steps { get; init; } = new();
    public string? StartBlockId { get; init; }
    public string? DestinationBlockId { get; init; }
    /// <summary>
    /// Defaults to 40 mph when the request omits a limit.
    /// </summary>
    public int MaxSpeedMph { get; init; } = 40;
    /// <summary>
    /// Defaults to 5, the same default used for train priority elsewhere in scheduling.
    /// </summary>
    public int Priority { get; init; } = 5;
    public bool Loop { get; init; }
    /// <summary>
    /// Null means no locomotive address is bound to the request.
    /// </summary>
    public int? DccAddress { get; init; }
    public int? DwellTimeSeconds { get; init; }
    /// <summary>
    /// Time-of-day offset; null means start without waiting.
    /// </summary>
    public TimeSpan? ScheduledStartTime { get; init; }
}

/// <summary>
/// A discrete action within a schedule.
/// </summary>
public class ScheduleExecutionStep
{
    /// <summary>
    /// Defaults to "MoveTo" when the step type is not set.
    /// </summary>
    public string StepType { get; init; } = "MoveTo";
    public string? TargetBlockId { get; init; }
    /// <summary>
    /// Null leaves the speed to the schedule-level maximum.
    /// </summary>
    public int? SpeedMph { get; init; }
    public int? WaitSeconds { get; init; }
    public string? Direction { get; init; }
}

/// <summary>
/// Handle returned after submitting a schedule.
/// </summary>
public class ScheduleExecutionHandle
{
    public bool Success { get; init; }
    /// <summary>
    /// Only meaningful when Success is true; Fail leaves it as Guid.Empty.
    /// </summary>
    public Guid ExecutionId { get; init; }
    /// <summary>
    /// Set only by Fail; Ok leaves it null.
    /// </summary>
    public string? ErrorMessage { get; init; }

    public static ScheduleExecutionHandle Ok(Guid id) => new() { Success = true, ExecutionId = id };
    public static ScheduleExecutionHandle Fail(string message) => new() { Success = false, ErrorMessage = message };
}

/// <summary>
/// Aggregate state of a running schedule execution.
/// </summary>
public class ScheduleExecutionState
{
    /// <summary>
    /// A fresh id is generated per state object unless one is supplied at creation.
    /// </summary>
    public Guid ExecutionId { get; init; } = Guid.NewGuid();
    public string ScheduleId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public Guid? TrainId { get; set; }

    /// <summary>
    /// Zero-based position in Steps.
    /// </summary>
    public int CurrentStepIndex { get; set; }
    public ScheduleExecutionPhase Phase { get; set; }
    public string? CurrentBlockId { get; set; }
    public string? TargetBlockId { get; set; }
    public int MaxSpeedMph { get; set; } = 40;
    public int Priority { get; set; } = 5;

    public bool Loop { get; set; }
    public int? DccAddress { get; set; }

    /// <summary>Optional scheduled start time; null = no wait.</summary>
    public TimeSpan? ScheduledStartTime { get; set; }

    /// <summary>Fast-clock value when this execution started.</summary>
    public DateTime? StartedAtFastClock { get; set; }

    public DateTime? StepStartedAt { get; set; }
    /// <summary>
    /// Remaining dwell in milliseconds; null when no dwell is in progress.
    /// </summary>
    public int? DwellRemainingMs { get; set; }
    /// <summary>
    /// Count of completed runs, which can exceed one when Loop is true.
    /// </summary>
    public int ExecutionCount { get; set; }

    public List<ScheduleExecutionStep> Steps { get; init; } = new();
    public List<ScheduleExecutionLogEntry> Log { get; init; } = new();
}

/// <summary>
/// Audit log entry for schedule execution trace.
/// </summary>
public class ScheduleExecutionLogEntry
{
    public DateTime Timestamp { get; init; }
    public string Event { get; init; } = string.Empty;
    public string? Detail { get; init; }
}
