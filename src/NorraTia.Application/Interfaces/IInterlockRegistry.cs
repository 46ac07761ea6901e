namespace NorraTia.Application.Interfaces;

/// <summary>
/// Registration request for a source-to-target interlock dependency.
/// When the source element is locked, the target element will also be locked.
/// </summary>
public class InterlockRegistration
{
    /// <summary>The element ID that triggers the interlock (e.g., a signal ID).</summary>
    public string SourceElementId { get; init; } = string.Empty;

    /// <summary>The element ID that will be locked as a consequence.</summary>
    public string TargetElementId { get; init; } = string.Empty;

    /// <summary>The type of lock to apply when the source is locked.</summary>
    public InterlockType Type { get; init; }

    /// <summary>Human-readable description of this interlock (e.g., "Signal 101 locks forward route").</summary>
    public string Description { get; init; }

    /// <summary>For TimeRelease type: the duration in seconds before the lock auto-releases.</summary>
    public int? TimeReleaseDurationSeconds { get; init; }

    /// <summary>For Conditional type: the condition to evaluate.</summary>
    public ConditionExpression? Condition { get; init; }

    /// <summary>For Sequential type: element IDs that must be locked before this interlock applies.</summary>
    public List<string> RequiredPriorElements { get; init; }
}

/// <summary>
/// A stored dependency between two interlocked elements.
/// </summary>
public class InterlockDefinition
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string SourceElementId { get; init; } = string.Empty;
    public string TargetElementId { get; init; } = string.Empty;
    public InterlockType Type { get; init; }
    public string Description { get; init; } = string.Empty;

    // Type-specific properties
    public int TimeReleaseDurationSeconds { get; init; }
    public ConditionExpression? Condition { get; init; }
    /// <summary>
    /// Starts as an empty list so callers can test or iterate it without a null check; for
    /// Sequential type these elements must be locked before the interlock applies.
    /// </summary>
    public List<string> RequiredPriorElements { get; init; } = new();
}

/// <summary>
/// Request to acquire a lock on an element.
/// </summary>
public class LockRequest
{
    public LockType LockType { get; init; }
    public string? Reason { get; init; }
    public string? RouteId { get; init; }
    public Guid? TrainId { get; init; }
    public int? TimeReleaseDurationSeconds { get; init; }
}

/// <summary>
/// Current lock state of an element, including all active locks and whether it is locked.
/// </summary>
public class ElementLockState
{
    public string ElementId { get; init; } = string.Empty;
    /// <summary>
    /// Kept as its own flag rather than derived from ActiveLocks, so whoever builds the state must
    /// keep the two consistent.
    /// </summary>
    public bool IsLocked { get; init; }
    public List<ActiveLock> ActiveLocks { get; init; } = new();
}

/// <summary>
/// Details of a single active lock on an element.
/// </summary>
public class ActiveLock
{
    public Guid LockId { get; init; } = Guid.NewGuid();
    public LockType Type { get; init; }
    public string? Reason { get; init; }
    public string? RouteId { get; init; }
    public Guid? TrainId { get; init; }
    /// <summary>
    /// Stamped in UTC when the lock object is built, not when the lock is granted, so build it at
    /// the moment of locking.
    /// </summary>
    public DateTime LockedAtUtc { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Settable, unlike the other members, so the remaining time can be updated while the lock
    /// stays active; null for locks that do not auto-release.
    /// </summary>
    public TimeSpan? TimeReleaseRemaining { get; set; }
}

/// <summary>
/// Result of an interlock evaluation — whether lock operation is permitted and any denial reason.
/// </summary>
public class InterlockResult
{
    public bool Permitted { get; init; }
    public string? DenialReason { get; init; }
    public List<string> LockedBy { get; init; } = new();

    /// <summary>
    /// An allowed result carries no denial reason and an empty LockedBy list.
    /// </summary>
    public static InterlockResult Allow() => new() { Permitted = true };
    /// <summary>
    /// A null blocker list becomes an empty list, so LockedBy is never null on a denial.
    /// </summary>
    public static InterlockResult Deny(string reason, List<string>? lockedBy = null) => new()
    {
        Permitted = false,
        DenialReason = reason,
        LockedBy = lockedBy ?? new List<string>()
    };
}

/// <summary>
/// An event emitted when a lock state changes.
/// </summary>
public class InterlockEvent
{
    public InterlockEventType EventType { get; init; }
    public string ElementId { get; init; } = string.Empty;
    public LockType LockType { get; init; }
    public string? Reason { get; init; }
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}
