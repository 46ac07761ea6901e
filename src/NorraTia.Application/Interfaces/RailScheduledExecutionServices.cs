
/*
 * Data shapes for scheduling decisions: rule definitions with the context they read and the result
 * they return, train conflicts and their resolutions, inputs for dwell time, departure and
 * admission, and successor, sequence and group definitions. None of these types has behaviour
 * beyond default values and small factory methods. Most properties are init-only, so they are
 * fixed once an object is built. The settable ones are ScheduleSuccessor.HasTriggered and every
 * property of SequenceState after SequenceId; those are the runtime state that can change after
 * construction.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// A rule that affects scheduling decisions (speed, timing, routing).
/// </summary>
public class ScheduleRule
{
    /// <summary>
    /// The initializer runs per construction, so each rule built without an explicit Id gets a
    /// distinct new Guid.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>
    /// Defaults to 100, while train and departure priorities in this file default to 5.
    /// </summary>
    public int Priority { get; init; } = 100;
    public bool IsEnabled { get; init; } = true;
    public ScheduleRuleCategory Category { get; init; }
    public ConditionExpression? Condition { get; init; }
    /// <summary>
    /// Values are stored as object, so a reader has to cast each entry to the type it expects.
    /// </summary>
    public Dictionary<string, object> Parameters { get; init; } = new();
    public string RuleType { get; init; } = string.Empty;
    public bool IsBuiltIn { get; init; }
}

/// <summary>
/// Context provided to rules when evaluating a schedule.
/// </summary>
public class ScheduleRuleContext
{
    public Guid TrainId { get; init; }
    public Guid? ScheduleId { get; init; }
    public string? CurrentBlockId { get; init; }
    public string? TargetBlockId { get; init; }
    public string? FacilityType { get; init; }
    /// <summary>
    /// Direction is a free string defaulting to "Forward", not an enum, so spelling must match
    /// wherever it is compared.
    /// </summary>
    public string Direction { get; init; } = "Forward";
    public int CurrentSpeedMph { get; init; }
    public int TrainPriority { get; init; } = 5;
    public string? TrainType { get; init; }
    public DateTime SimulationTime { get; init; }
    public Dictionary<string, object> AdditionalContext { get; init; } = new();
}

/// <summary>
/// Result of rule evaluation.
/// </summary>
public class ScheduleRuleResult
{
    /// <summary>
    /// Defaults to true, so a result created with new() and no further settings permits the action;
    /// Deny is the only factory here that sets it false.
    /// </summary>
    public bool AllowAction { get; init; } = true;
    public int? MaxSpeedOverride { get; init; }
    public TimeSpan? DwellTimeOverride { get; init; }
    public int? PriorityOverride { get; init; }
    public string? RedirectBlockId { get; init; }
    public List<string> AppliedRuleNames { get; init; } = new();
    public Dictionary<string, object> Overrides { get; init; } = new();
    public string? DenyReason { get; init; }

    /// <summary>
    /// Sets only AllowAction; every override stays null and both collections start empty.
    /// </summary>
    public static ScheduleRuleResult Allow() => new() { AllowAction = true };
    public static ScheduleRuleResult Deny(string reason) => new() { AllowAction = false, DenyReason = reason };
}

/// <summary>
/// Represents a potential conflict between two train entries.
/// </summary>
public class TrainConflict
{
    public Guid Train1Id { get; init; }
    public Guid Train2Id { get; init; }
    public int Train1Priority { get; init; }
    public int Train2Priority { get; init; }
    public string? Train1Type { get; init; }
    public string? Train2Type { get; init; }
    public string ConflictBlockId { get; init; } = string.Empty;
    public ConflictType Type { get; init; }
}

/// <summary>
/// Resolution decision for a train conflict.
/// </summary>
public class ConflictResolution
{
    public Guid WinnerId { get; init; }
    public Guid LoserId { get; init; }
    public string Reason { get; init; } = string.Empty;
    public ConflictAction LoserAction { get; init; }
    public string? SidingBlockId { get; init; }
}

/// <summary>
/// Context for calculating dwell time.
/// </summary>
public class DwellTimeContext
{
    public Guid TrainId { get; init; }
    public string FacilityType { get; init; } = string.Empty;
    public string BlockId { get; init; } = string.Empty;
    public string? TrainType { get; init; }
    public int BaseDwellTimeSeconds { get; init; } = 30;
    public int RandomVarianceSeconds { get; init; }
    public bool UseFastClock { get; init; }
    /// <summary>
    /// Defaults to 1.0m; as a decimal, ratios such as 0.5 are held exactly.
    /// </summary>
    public decimal FastClockRatio { get; init; } = 1.0m;
}

/// <summary>
/// A candidate for departure from a facility.
/// </summary>
public class DepartureCandidate
{
    public Guid TrainId { get; init; }
    public DateTime ScheduledDeparture { get; init; }
    public TimeSpan WaitingTime { get; init; }
    public int Priority { get; init; } = 5;
    public string? DestinationBlockId { get; init; }
    public string? TrainType { get; init; }
}

/// <summary>
/// Request for admission to a facility.
/// </summary>
public class AdmissionRequest
{
    public Guid TrainId { get; init; }
    public string TargetBlockId { get; init; } = string.Empty;
    public string? FacilityType { get; init; }
    public int TrainPriority { get; init; } = 5;
    public string? TrainType { get; init; }
    public decimal? TrainLengthScaleFeet { get; init; }
}

/// <summary>
/// Decision on admission to a facility.
/// </summary>
public class AdmissionDecision
{
    public bool Allowed { get; init; }
    public string? DenyReason { get; init; }
    public string? AlternateBlockId { get; init; }
    public TimeSpan? RetryAfter { get; init; }

    /// <summary>
    /// Allow sets only Allowed; DenyReason, AlternateBlockId and RetryAfter stay null.
    /// </summary>
    public static AdmissionDecision Allow() => new() { Allowed = true };
    public static AdmissionDecision Deny(string reason) => new() { Allowed = false, DenyReason = reason };
    /// <summary>
    /// A redirect sets Allowed to false with DenyReason "Redirected", so code that checks only
    /// Allowed treats it as a denial; AlternateBlockId is the field that tells a redirect apart
    /// from a plain Deny.
    /// </summary>
    public static AdmissionDecision Redirect(string alternateBlock) => new()
    {
        Allowed = false,
        AlternateBlockId = alternateBlock,
        DenyReason = "Redirected"
    };
}

/// <summary>
/// Defines a successor schedule triggered after this schedule.
/// </summary>
public class ScheduleSuccessor
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid SourceScheduleId { get; init; }
    public Guid SuccessorScheduleId { get; init; }
    /// <summary>
    /// Defaults to TimeSpan.Zero, meaning no wait unless one is set.
    /// </summary>
    public TimeSpan Delay { get; init; } = TimeSpan.Zero;
    public ConditionExpression? Condition { get; init; }
    public int Priority { get; init; }
    public bool OneShot { get; init; }
    /// <summary>
    /// Defaults to true, unlike OneShot, which defaults to false.
    /// </summary>
    public bool InheritTrain { get; init; } = true;
    /// <summary>
    /// The only settable member of this type, so it is the one field that can change after
    /// construction.
    /// </summary>
    public bool HasTriggered { get; set; }
}

/// <summary>
/// Defines an ordered sequence of schedules to execute.
/// </summary>
public class ScheduleSequence
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public string? Description { get; init; }
    /// <summary>
    /// Holds schedule Guids in order; the same Guid may appear more than once.
    /// </summary>
    public List<Guid> Steps { get; init; } = new();
    public bool IsCircular { get; init; }
    /// <summary>
    /// Defaults to 0 when not set.
    /// </summary>
    public int MaxLoops { get; init; }
    /// <summary>
    /// Defaults to true, unlike IsCircular, which defaults to false.
    /// </summary>
    public bool AutoAdvance { get; init; } = true;
    public TimeSpan StepDelay { get; init; } = TimeSpan.Zero;
}

/// <summary>
/// Runtime state of an executing sequence.
/// </summary>
public class SequenceState
{
    public Guid SequenceId { get; init; }
    public int CurrentStepIndex { get; set; }
    public Guid? CurrentScheduleId { get; set; }
    public int LoopsCompleted { get; set; }
    public bool IsRunning { get; set; }
    public bool IsComplete { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? LastAdvancedAt { get; set; }
}

/// <summary>
/// Context passed when schedule completes.
/// </summary>
public class ScheduleCompletionContext
{
    public Guid TrainId { get; init; }
    public string? FinalBlockId { get; init; }
    /// <summary>
    /// Defaults to true, so a context built without setting it reports success even when
    /// ErrorMessage is filled.
    /// </summary>
    public bool CompletedSuccessfully { get; init; } = true;
    public string? ErrorMessage { get; init; }
    public TimeSpan ExecutionTime { get; init; }
}

/// <summary>
/// A named group of member schedules and their successor schedules.
/// </summary>
public class ScheduleGroup
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Member and successor schedules are separate id lists, and nothing in this type keeps an id
    /// from appearing in both.
    /// </summary>
    public List<Guid> MemberScheduleIds { get; init; } = new();
    public List<Guid> SuccessorScheduleIds { get; init; } = new();
}
