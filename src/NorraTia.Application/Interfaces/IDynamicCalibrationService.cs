using NorraTia.Application.Services;
using NorraTia.Domain.Services;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Per-layout dynamic calibration service. Implements
/// <see cref="IBlockTransitionObserver"/> to track blocks on the speed/force
/// comparison path and take controlled stops at their exits.
///
/// Plugs into the simulation loop's per-tick physics — the simulation
/// invokes <c>OnTrainEnteredBlock</c>/<c>OnTrainExitedBlock</c> as trains
/// move along routes, and the calibration service watches for blocks that
/// need measurements.
/// </summary>
public interface IDynamicCalibrationService : IBlockTransitionObserver
{
    /// <summary>
    /// Compute the current set of measurement zones for a layout, walking the
    /// block adjacency graph and identifying every base/helper divergence.
    /// Called automatically on a debounce timer; can also be invoked
    /// explicitly (e.g., from a debug endpoint).
    /// </summary>
    IReadOnlyList<MeasurementZone> DiscoverMeasurementZones(Guid layoutId);

    /// <summary>
    /// Get the current effective measurement zones (after activation-window
    /// filtering). Used by the UI renderer to show what stopping points are
    /// in the next N hours.
    /// </summary>
    IReadOnlyList<MeasurementZone> GetActiveMeasurementZones(Guid layoutId);

    /// <summary>
    /// Notify the service that a consist has been composed (signal-gated
    /// load completed) or changed. Triggers a profile cache switch and
    /// cold-start default lookup.
    /// </summary>
    void NotifyConsistChanged(Guid layoutId, Guid trainId, ConsistFingerprint fingerprint);

    /// <summary>
    /// Notify the service that a train has been removed. Profile cache
    /// retained for warm-start if a similar consist returns.
    /// </summary>
    void NotifyConsistDissolved(Guid layoutId, Guid trainId);

    /// <summary>
    /// Get the computed consist fingerprint for a train. Returns null if the
    /// train hasn't been observed in this layout.
    /// </summary>
    ConsistFingerprint? GetConsistFingerprint(Guid layoutId, Guid trainId);

    /// <summary>
    /// Get the active dynamic calibration profile for the given consist hash.
    /// Returns null if no profile data has been accumulated yet (cold start
    /// without warm-start archive).
    /// </summary>
    DynamicCalibrationProfile? GetActiveProfile(Guid layoutId, string consistHash);

    /// <summary>
    /// Get the dynamic effective speed for a train at the given speed step and
    /// direction. Returns null if no profile data exists yet (caller falls back
    /// to static <see cref="NorraTia.Domain.Entities.Motive.MotiveBrakingProfile.MaxStopSpeedFps"/>).
    /// Dynamic effective is the speed whose braking profile would arrive at
    /// standstill at the next safety-floor block.
    /// </summary>
    decimal? GetEffectiveSpeed(
        Guid layoutId,
        Guid trainId,
        int speedStep,
        bool isForward);

    /// <summary>
    /// Resolve the stopping distance for a train from its current speed, correcting
    /// the base braking profile estimate with clasp-brake observations accumulated
    /// for this consist. This is the simulation body's sole authority for stopping
    /// distance — the static base stays unchanged; the correction lives here.
    ///
    /// Returns null when no profile data exists yet — caller falls back to the
    /// uncorrected static profile estimate.
    /// </summary>
    decimal? GetEffectiveStoppingDistance(
        Guid layoutId,
        Guid trainId,
        int currentSpeedStep,
        bool isForward);

    /// <summary>
    /// Correction factor at a given speed step and direction, bracketing missing
    /// steps from populated neighbors. Returns 1.0 when no profile data exists
    /// (static estimate, no correction).
    /// </summary>
    decimal GetCorrectionFactor(
        Guid layoutId,
        string consistHash,
        int speedStep,
        bool isForward,
        string gradeBucket = "Level");

    /// <summary>
    /// Aggregated health/wear trend for a locomotive — used by the
    /// LocomotiveMaintenanceTrendReader and by the UI "in the shop" badge.
    /// </summary>
    LocomotiveHealthTrend GetLocomotiveHealthTrend(Guid layoutId, Guid locomotiveId);

    /// <summary>
    /// Get recent measurements for a specific locomotive (for the in-app
    /// health/wear dashboard).
    /// </summary>
    IReadOnlyList<DynamicCalibrationMeasurement> GetLocomotiveMeasurements(
        Guid layoutId,
        Guid locomotiveId,
        int maxCount = 50);

    /// <summary>
    /// Get one-time alerts (calibrated speed below safety floor) for display
    /// to the user. Reading marks them AS read — they don't repeat.
    /// </summary>
    IReadOnlyList<CalibrationAlert> GetActiveAlerts(Guid layoutId);

    /// <summary>
    /// Invoke the periodic tick. Wired into the simulation body's existing
    /// tick subscription; self-throttles to its own 5-min simulated cadence.
    /// </summary>
    void ProcessTick(Guid layoutId, TimeSpan simulatedElapsed);
}
