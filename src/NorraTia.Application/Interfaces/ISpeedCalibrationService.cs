using System;
using System.Collections.Generic;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Implements JMRI's block-transit-timing speed calibration workflow: record transit
/// times at several DCC speed steps, derive each block's speed factor, and apply it
/// to the train's SimulationExecution. See project_jmri_speed_calibration.md and
/// RAILCOMMAND_STREAMING_ENGINE_ROADMAP.md.
/// </summary>
public interface ISpeedCalibrationService
{
    /// <summary>
    /// The returned run's id is what every later call for that run passes.
    /// </summary>
    CalibrationRun StartCalibrationRun(Guid layoutId, CalibrationRunRequest request);
    /// <summary>
    /// Each call records one block passage with a UTC timestamp against a run started earlier.
    /// </summary>
    void RecordTransit(Guid layoutId, Guid runId, string blockId, DateTime timestampUtc);
    /// <summary>
    /// Completing and cancelling both end a run, but only completion returns a CalibrationResult.
    /// </summary>
    CalibrationResult CompleteCalibrationRun(Guid layoutId, Guid runId);
    void CancelCalibrationRun(Guid layoutId, Guid runId);
    CalibrationRunStatus GetCalibrationRunStatus(Guid layoutId, Guid runId);

    /// <summary>Stored CalibrationResults for this train, newest-first.</summary>
    IReadOnlyList<CalibrationResult> GetCalibrationHistory(Guid layoutId, Guid trainId);

    /// <summary>
    /// Push a previously-stored CalibrationResult onto a train's live state — used to
    /// recall a past calibration without re-running the full transit test. Requires a
    /// registered SimulationExecution for the train (simulate running); returns
    /// silently if none is registered.
    /// </summary>
    void ApplyCalibrationResult(Guid layoutId, Guid trainId, Guid calibrationResultId);

    // --- Inertia (gradual speed change) ---

    void SetInertiaProfile(Guid layoutId, Guid trainId, InertiaProfile profile);
    /// <summary>
    /// The inertia profile is stored per train within a layout.
    /// </summary>
    InertiaProfile GetInertiaProfile(Guid layoutId, Guid trainId);

    /// <summary>Compute the next speed step toward the target, limited by inertia rates.</summary>
    int CalculateInertiaSpeed(Guid layoutId, Guid trainId, int currentSpeed, int targetSpeed, TimeSpan elapsed);

    // --- Throttle ranging ---

    /// <summary>Generate an NTRAK/JMRI-style DCC 128-step speed table.</summary>
    DccSpeedTable GenerateSpeedTable(Guid layoutId, Guid trainId, SpeedTableOptions? options);

    /// <summary>
    /// Multi-locomotive speed matching: compute each unit's equalized DCC step so a
    /// consist moves as one unit. Without calibration data, falls back to equal
    /// throttle position (1:1 mapping), which was JMRI's original pre-factor behavior.
    /// </summary>
    ConsistSpeedTable GenerateConsistSpeedTable(Guid layoutId, ConsistSpeedMatchRequest request);

    // --- Speed limiting modes (t-Linx-inspired fidelity levels) ---

    void SetOperatingMode(Guid layoutId, Guid trainId, OperatingMode mode);
    /// <summary>
    /// The operating mode is set per train, while its limits are configured per layout.
    /// </summary>
    OperatingMode GetOperatingMode(Guid layoutId, Guid trainId);
    int GetEffectiveMaxSpeed(Guid layoutId, Guid trainId);
    void ConfigureOperatingModeLimits(Guid layoutId, OperatingModeLimits limits);
    OperatingModeLimits GetOperatingModeLimits(Guid layoutId);

    /// <summary>
    /// Drive per-train inertia toward target each simulation tick, respecting
    /// operating-mode speed caps. Called by the simulation tick orchestrator.
    /// </summary>
    void ProcessTick(Guid layoutId, TimeSpan elapsed);
}
