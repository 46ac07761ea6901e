using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// No-op implementation of IDynamicCalibrationService and IBlockTransitionObserver.
/// Returns neutral values so callers fall back to static calibration.
/// </summary>
public class NullDynamicCalibrationService : IDynamicCalibrationService, IBlockTransitionObserver
{
    /// <summary>
    /// Stored but not used by any member shown.
    /// </summary>
    private readonly ILogger<NullDynamicCalibrationService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="NullDynamicCalibrationService"/> class.
    /// </summary>
    /// <param name="logger">Logger for diagnostics.</param>
    public NullDynamicCalibrationService(ILogger<NullDynamicCalibrationService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Discovers measurement zones for a layout.
    /// Returns an empty list in the null implementation.
    /// </summary>
    public IReadOnlyList<MeasurementZone> DiscoverMeasurementZones(Guid layoutId)
    {
        // An empty result means no zones exist, so callers that iterate zones do no work.
        return Array.Empty<MeasurementZone>();
    }

    /// <summary>
    /// Gets active measurement zones for a layout.
    /// Returns an empty list in the null implementation.
    /// </summary>
    public IReadOnlyList<MeasurementZone> GetActiveMeasurementZones(Guid layoutId)
    {
        return Array.Empty<MeasurementZone>();
    }

    /// <summary>
    /// Notifies that a train's consist has changed.
    /// No-op in the null implementation.
    /// </summary>
    public void NotifyConsistChanged(Guid layoutId, Guid trainId, ConsistFingerprint fingerprint)
    {
    }

    /// <summary>
    /// Notifies that a train's consist has been dissolved.
    /// No-op in the null implementation.
    /// </summary>
    public void NotifyConsistDissolved(Guid layoutId, Guid trainId)
    {
    }

    /// <summary>
    /// Gets the current consist fingerprint for a train.
    /// Returns null — no consist data in the null implementation.
    /// </summary>
    public ConsistFingerprint? GetConsistFingerprint(Guid layoutId, Guid trainId)
    {
        // A null here tells callers there is no consist data. They must handle null rather than
        // expect a fingerprint.
        return null;
    }

    /// <summary>
    /// Gets the active calibration profile for a layout and consist.
    /// Returns null — no profiles in the null implementation.
    /// </summary>
    public DynamicCalibrationProfile? GetActiveProfile(Guid layoutId, string consistHash)
    {
        return null;
    }

    /// <summary>
    /// Gets the effective speed hold point.
    /// Returns null to indicate no dynamic calibration is available —
    /// callers should fall back to static table.
    /// </summary>
    public decimal? GetEffectiveSpeed(Guid layoutId, Guid trainId, int speedStep, bool isForward)
    {
        // A null result means "use the static speed table", not a speed of zero.
        return null;
    }

    /// <summary>
    /// Gets the effective stopping distance with dynamic correction factor.
    /// Returns null to indicate caller should compute from static table.
    /// </summary>
    public decimal? GetEffectiveStoppingDistance(Guid layoutId, Guid trainId, int currentSpeedStep, bool isForward)
    {
        // A null result means "compute from the static table". It must not be read as a stopping
        // distance of zero.
        return null;
    }

    /// <summary>
    /// Gets the correction factor for a specific cell.
    /// Returns 1.0 (no correction) in the null implementation.
    /// </summary>
    public decimal GetCorrectionFactor(Guid layoutId, string consistHash, int speedStep, bool isForward, string gradeBucket = "Level")
    {
        // 1.0 is the neutral multiplier, so any value scaled by it is left unchanged.
        return 1.0m;
    }

    /// <summary>
    /// Gets health trend for a locomotive.
    /// Returns a NoData status in the null implementation.
    /// </summary>
    public LocomotiveHealthTrend GetLocomotiveHealthTrend(Guid layoutId, Guid locomotiveId)
    {
        // Every count is zero and HealthStatus is "NoData", so consumers can tell that there is no
        // data from a healthy or unhealthy result.
        return new LocomotiveHealthTrend
        {
            LocomotiveId = locomotiveId,
            TotalMeasurements = 0,
            AnomalyCount = 0,
            AnomalyRate = 0,
            AverageDeviationFromStatic = 0,
            HealthStatus = "NoData"
        };
    }

    /// <summary>
    /// Gets recent measurements for a locomotive.
    /// Returns an empty list in the null implementation.
    /// </summary>
    public IReadOnlyList<DynamicCalibrationMeasurement> GetLocomotiveMeasurements(
        Guid layoutId, Guid locomotiveId, int maxCount = 50)
    {
        // maxCount is ignored, and the result is always empty.
        return Array.Empty<DynamicCalibrationMeasurement>();
    }

    /// <summary>
    /// Gets active alerts for a layout.
    /// Returns an empty list in the null implementation.
    /// </summary>
    public IReadOnlyList<CalibrationAlert> GetActiveAlerts(Guid layoutId)
    {
        return Array.Empty<CalibrationAlert>();
    }

    /// <summary>
    /// Processes a simulation tick.
    /// No-op in the null implementation.
    /// </summary>
    public void ProcessTick(Guid layoutId, TimeSpan simulatedElapsed)
    {
    }

    /// <summary>
    /// Called when a train transitions between blocks.
    /// No-op in the null implementation.
    /// </summary>
    public void OnBlockTransition(
        Guid layoutId,
        Guid trainId,
        string previousBlockId,
        string newBlockId,
        int speedStep,
        bool isForward,
        DateTime timestampUtc)
    {
    }

    /// <summary>
    /// Called when a train comes to a stop.
    /// No-op in the null implementation.
    /// </summary>
    public void OnTrainStopped(
        Guid layoutId,
        Guid trainId,
        string blockId,
        float positionInBlock,
        int lastSpeedStep,
        bool isForward,
        DateTime timestampUtc)
    {
    }
}
