using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Preset interlocking route that defines track and signal states for train movement.
/// Based on railroad interlocking concepts where routes are predefined to ensure safe train movements
/// without conflicts or manual intervention.
/// </summary>
public class InterlockingRoute : BaseEntity
{
    /// <summary>Associated interlocking (station/facility) this route belongs to</summary>
    public Guid InterlockingId { get; private set; }
    /// <summary>
    /// EF-populated navigation; null-forgiving because it is not set by Create.
    /// </summary>
    public virtual Interlocking Interlocking { get; private set; } = null!;

    /// <summary>Route name (e.g., "Main Line North", "Passing Siding Route")</summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>Description of the route's purpose and use case</summary>
    public string? Description { get; private set; }

    /// <summary>Entry signal that must be clear before this route can be activated</summary>
    public Guid EntranceSignalId { get; private set; }

    /// <summary>Exit signal (optional - for departure routes or end-of-line)</summary>
    public Guid? ExitSignalId { get; private set; }

    /// <summary>
    /// JSON array: [{ "turnoutId": "uuid", "position": "normal|reverse" }]
    /// Defines the required position for each turnout along this route.
    /// Example: [{"turnoutId":"abc-123","position":"normal"},{"turnoutId":"def-456","position":"reverse"}]
    /// </summary>
    public string TurnoutSettings { get; private set; } = "[]";

    /// <summary>Maximum speed allowed on this route in miles per hour (optional)</summary>
    public int? MaxSpeedMph { get; private set; }

    /// <summary>
    /// Routes that cannot be active simultaneously with this one.
    /// Comma-separated list of InterlockingRoute GUIDs.
    /// Example: "abc-123-def-456, 789-xyz-012"
    /// </summary>
    public string? ConflictingRouteIds { get; private set; }

    /// <summary>Whether this route preset is currently enabled</summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// Lock state for this route.
    /// Unlocked: Route is available for use
    /// Locked: Route is currently locked by an active train in the interlocking
    /// Approach: Train is on the approach to the interlocking (approach locking active)
    /// TimeLock: Route locked for specified duration after activation (time locking)
    /// </summary>
    public string LockState { get; private set; } = "Unlocked";

    /// <summary>Timestamp when this route was locked</summary>
    public DateTime? LockedAt { get; private set; }

    /// <summary>User who locked this route (for audit trail)</summary>
    public Guid? LockedByUserId { get; private set; }

    /// <summary>ID of the train/movement that locked this route</summary>
    public Guid? LockedByTrainId { get; private set; }


    /// <summary>
    /// Used by EF only; Create enforces the required IDs and name.
    /// </summary>
    private InterlockingRoute() { } // EF

    /// <summary>
    /// TurnoutSettings and ConflictingRouteIds are stored verbatim; neither the JSON shape nor the
    /// ID list format is validated.
    /// </summary>
    public static InterlockingRoute Create(
        Guid interlockingId,
        string name,
        Guid entranceSignalId,
        Guid? exitSignalId,
        string turnoutSettings,
        string? conflictingRouteIds = null,
        string? description = null,
        int? maxSpeedMph = null)
    {
        if (interlockingId == Guid.Empty)
            throw new ArgumentException("Interlocking ID is required", nameof(interlockingId));

        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        if (entranceSignalId == Guid.Empty)
            throw new ArgumentException("Entrance signal ID is required", nameof(entranceSignalId));

        // New routes always start enabled and Unlocked, whatever state the caller might expect.
        return new InterlockingRoute
        {
            InterlockingId = interlockingId,
            Name = name,
            Description = description,
            EntranceSignalId = entranceSignalId,
            ExitSignalId = exitSignalId,
            TurnoutSettings = turnoutSettings,
            ConflictingRouteIds = conflictingRouteIds,
            MaxSpeedMph = maxSpeedMph,
            IsActive = true,
            LockState = "Unlocked",
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Full replace: every optional argument overwrites, so passing null clears Description,
    /// ExitSignalId, ConflictingRouteIds and MaxSpeedMph. Lock state is left untouched.
    /// </summary>
    public void Update(
        string name,
        string? description,
        Guid entranceSignalId,
        Guid? exitSignalId,
        string turnoutSettings,
        string? conflictingRouteIds,
        int? maxSpeedMph)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));

        if (entranceSignalId == Guid.Empty)
            throw new ArgumentException("Entrance signal ID is required", nameof(entranceSignalId));

        Name = name;
        Description = description;
        EntranceSignalId = entranceSignalId;
        ExitSignalId = exitSignalId;
        TurnoutSettings = turnoutSettings;
        ConflictingRouteIds = conflictingRouteIds;
        MaxSpeedMph = maxSpeedMph;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Soft delete: the row stays, DeletedAt marks it and IsActive goes false. A second call throws
    /// instead of moving the timestamp.
    /// </summary>
    public void Delete()
    {
        if (DeletedAt != null)
            throw new InvalidOperationException("Route is already deleted");

        DeletedAt = DateTime.UtcNow;
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Lock state machine: Unlocked -&gt; Locked -&gt; (Approach | TimeLock | Unlocked). Only an
    /// Unlocked route can be locked, so a time-locked route must finish CompleteTimeLock first.
    /// </summary>
    public void Lock(Guid? userId = null, Guid? trainId = null)
    {
        // Lock state is a free string, so these comparisons are ordinal and case-sensitive; a
        // stored value like "locked" would never count as Unlocked.
        if (LockState != "Unlocked")
            throw new InvalidOperationException($"Cannot lock route '{Name}': current state is '{LockState}'");

        LockState = "Locked";
        LockedAt = DateTime.UtcNow;
        LockedByUserId = userId;
        LockedByTrainId = trainId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Approach can only be entered from Locked; from Approach the only exit is ForceUnlock.
    /// </summary>
    public void SetApproachLock()
    {
        if (LockState != "Locked")
            throw new InvalidOperationException($"Cannot set approach lock on route '{Name}': current state is '{LockState}'");

        LockState = "Approach";
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// From Locked: either straight to Unlocked, or to TimeLock when useTimeLock is true. A
    /// TimeLock route can be unlocked again here, because only Unlocked and Approach are rejected.
    /// </summary>
    public void Unlock(bool useTimeLock = false)
    {
        if (LockState == "Unlocked")
            throw new InvalidOperationException($"Route '{Name}' is already unlocked");

        // Approach-locked routes are refused here so that releasing them takes the explicit
        // ForceUnlock path.
        if (LockState == "Approach")
            throw new InvalidOperationException($"Cannot unlock approach-locked route '{Name}' — use ForceUnlock for emergency");

        if (useTimeLock)
        {
            LockState = "TimeLock";
            // Keep LockedAt/LockedByUserId/LockedByTrainId so time remaining can be calculated
        }
        else
        {
            LockState = "Unlocked";
            LockedAt = null;
            LockedByUserId = null;
            LockedByTrainId = null;
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears any state, Approach and TimeLock included, with no checks, and also on an already
    /// unlocked route.
    /// </summary>
    public void ForceUnlock()
    {
        LockState = "Unlocked";
        LockedAt = null;
        LockedByUserId = null;
        LockedByTrainId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The end of time locking is not checked against LockedAt here; the caller decides when the
    /// period has elapsed.
    /// </summary>
    public void CompleteTimeLock()
    {
        if (LockState != "TimeLock")
            throw new InvalidOperationException($"Route '{Name}' is not in TimeLock state");

        LockState = "Unlocked";
        LockedAt = null;
        LockedByUserId = null;
        LockedByTrainId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Substring match against the raw comma-separated string, case-insensitive because
    /// Guid.ToString() gives lowercase. Spacing around commas does not matter; an empty or null
    /// list means no conflicts.
    /// </summary>
    public bool ConflictsWith(Guid otherRouteId)
    {
        if (string.IsNullOrEmpty(ConflictingRouteIds))
            return false;

        return ConflictingRouteIds.Contains(otherRouteId.ToString(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True for Locked, Approach and TimeLock alike.
    /// </summary>
    public bool IsLocked => LockState != "Unlocked";

    public bool IsApproachLocked => LockState == "Approach";

    public bool IsTimeLocked => LockState == "TimeLock";
}
