namespace NorraTia.Application.Interfaces;

/// <summary>
/// Recurrence cadence for auto-train schedules.
/// </summary>
public enum AutoTrainScheduleRecurrence
{
    /// <summary>Fires once at basis-set time; marks AutoTrainSchedule.Status=Fired terminally.</summary>
    OneShot = 0,
    /// <summary>Fires once per UTC calendar day.</summary>
    Daily = 1,
    /// <summary>
    /// M20e v1 — equivalent to OneShot for single-tick relative schedules.
    /// Reserved for future M21 session-relative scheduling where "per-session" has
    /// a meaningful distinction from OneShot; today the scheduler treats them
    /// identically and marks Fired terminally after the first tick.
    /// </summary>
    PerSession = 2,
}

/// <summary>
/// Lifecycle state of a scheduled fire.
/// </summary>
public enum AutoTrainScheduleStatus
{
    /// <summary>
    /// Pending is 0, so a newly created schedule defaults to pending.
    /// </summary>
    Pending = 0,
    /// <summary>
    /// OneShot and PerSession schedules finish in Fired.
    /// </summary>
    Fired = 1,
    Skipped = 2,
    Disabled = 3,
}
