namespace NorraTia.Application.Interfaces;

/// <summary>
/// Top-level facade for the automation runtime. Starts/stops
/// per-layout evaluation monitors and exposes force-evaluate on demand for
/// testing/admin use.
/// </summary>
public interface IAutomationEngine
{
    /// <summary>
    /// Monitoring is per layout; GetMonitoredLayouts shows which layouts are active.
    /// </summary>
    void StartMonitoring(Guid layoutId);

    void StopMonitoring(Guid layoutId);

    IReadOnlySet<Guid> GetMonitoredLayouts();

    /// <summary>
    /// Runs an evaluation on demand instead of waiting for the monitor.
    /// </summary>
    void ForceEvaluation(Guid layoutId);
}
