namespace NorraTia.Application.Interfaces;

/// <summary>
/// Persisted activation status of a flagman (control point / station-post).
/// </summary>
public enum FlagmanStatus
{
    /// <summary>
    /// Values are explicit, so reordering members does not change stored values.
    /// </summary>
    Clear = 0,
    Occupied = 1,
    Protecting = 2,
    TimedOut = 3
}
