using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Contract for the service that turns train movement events into calibration measurements. It
/// buffers them first and completes them later, once a route is known.
/// </summary>
public interface IDynamicCalibration
{
    Task StartTrackingTrainAsync(Guid trainId, Guid layoutId, CancellationToken cancellationToken = default);
    Task RecordBlockEntryAsync(TrainMovementEvent evt, CancellationToken cancellationToken = default);
    Task RecordBlockExitAsync(TrainMovementEvent evt, CancellationToken cancellationToken = default);
    Task StopTrackingTrainAsync(Guid trainId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns null when the buffered movement yields no measurement. Callers must treat null as
    /// "nothing to persist", not as an error.
    /// </summary>
    Task<DynamicCalibrationMeasurement?> ProcessBufferedMeasurementAsync(BufferedMovement buffered, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns the measurements completed since the last flush. The result may be empty, and each
    /// one is meant to be passed on to PersistMeasurementsAsync.
    /// </summary>
    Task<IReadOnlyList<DynamicCalibrationMeasurement>> FlushCompletedMeasurementsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The hash is the key that groups measurements and profiles per consist. The same locomotive
    /// set must always produce the same string, or profile lookups and archiving will miss rows.
    /// </summary>
    string ComputeConsistHash(IEnumerable<ConsistConfiguration> locomotives);
    string BuildConsistDescription(IEnumerable<Locomotive> locomotives);
}

/// <summary>
/// Repository for dynamic calibration data — measurement writes and profile queries.
/// Separated from processing logic for testability (ADR-016).
/// </summary>
public interface IDynamicCalibrationRepository
{
    // ── Measurement persistence ───────────────────────────────────────────

    Task PersistMeasurementsAsync(
        Guid organizationId,
        IReadOnlyList<DynamicCalibrationMeasurement> measurements,
        IReadOnlyDictionary<Guid, IReadOnlyList<LocoAttributionRecord>> attributions,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns at most maxCount measurements that include the given locomotive on the given layout.
    /// They come newest first, ordered by CreatedAt.
    /// </summary>
    Task<IReadOnlyList<DynamicCalibrationMeasurement>> GetLocomotiveMeasurementsAsync(
        Guid layoutId,
        Guid locomotiveId,
        int maxCount = 50,
        CancellationToken cancellationToken = default);

    // ── Profile management ────────────────────────────────────────────────

    /// <summary>Upsert a speed profile entry (MERGE for idempotent processing, Pitfall #16).</summary>
    Task UpsertProfileEntryAsync(
        Guid organizationId,
        Guid layoutId,
        string consistHash,
        string? consistDescription,
        int speedStep,
        bool isForward,
        string gradeBucket,
        decimal ewmaSpeedFps,
        decimal ewmaSpeedMph,
        int measurementCount,
        DateTime lastMeasurementUtc,
        decimal? worstCase1,
        decimal? worstCase2,
        decimal? worstCase3,
        decimal? safetyFloorFps,
        decimal confidenceLevel,
        CancellationToken cancellationToken = default);

    /// <summary>Load profile entries for a consist at a layout, deserialized from DB.</summary>
    Task<IReadOnlyList<DynamicProfileEntry>> LoadProfileEntriesAsync(
        Guid layoutId,
        string consistHash,
        CancellationToken cancellationToken = default);

    /// <summary>Archive old profiles when consist changes (Pitfall #20, drift-aware invalidation).</summary>
    Task ArchiveProfileAsync(
        Guid layoutId,
        string consistHash,
        CancellationToken cancellationToken = default);

    /// <summary>Get locomotive health trend over recent measurements (BEST-04).</summary>
    Task<LocomotiveHealthTrend> GetLocomotiveHealthTrendAsync(
        Guid layoutId,
        Guid locomotiveId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// A buffered movement event — CalibrationEngine saves the event here instead of
/// immediately creating a measurement, because downstream blocks aren't reserved yet.
/// DynamicCalibrationService processes it after route prediction.
/// </summary>
public class BufferedMovement
{
    public required Guid TrainId { get; init; }
    public required Guid LayoutId { get; init; }
    public required Guid LeadLocomotiveId { get; init; }
    public required string EntryBlockId { get; init; }
    public required DateTime EntryTimestamp { get; init; }
    /// <summary>
    /// Copied as-is onto the measurement. It must match the hash used for profile upserts so that
    /// lookups stay consistent.
    /// </summary>
    public required string ConsistHash { get; init; }
    public required string ConsistDescription { get; init; }
    /// <summary>
    /// Null when no speed step was known at buffer time.
    /// </summary>
    public int? SpeedStep { get; init; }
    public bool IsForward { get; init; }
    /// <summary>
    /// Kept as a string with a default of "0", so a movement created without a value still carries
    /// one.
    /// </summary>
    public string DccFwdValue { get; init; } = "0";
    /// <summary>Full consist configuration at buffer time.</summary>
    public List<ConsistConfiguration> ConsistConfigurations { get; init; } = [];
}

/// <summary>A single measurement record from the DynamicCalibrationMeasurements table.</summary>
public class DynamicCalibrationMeasurement
{
    public Guid Id { get; set; }
    public Guid TrainId { get; set; }
    /// <summary>
    /// Empty by default. The persistence layer writes whatever value is here, so callers should set
    /// it before saving.
    /// </summary>
    public string ConsistHash { get; set; } = "";
    public Guid LeadLocomotiveId { get; set; }
    public string EntryBlockId { get; set; } = "";
    public string ExitBlockId { get; set; } = "";
    public decimal ZoneDistanceFeet { get; set; }
    public int SpeedStep { get; set; }
    public bool IsForward { get; set; }
    /// <summary>
    /// Stored as a nullable value and written as DBNull when null. On read it is narrowed from
    /// decimal to float.
    /// </summary>
    public float? GradePercent { get; set; }
    public string GradeBucket { get; set; } = "";
    public DateTime EntryTimestampUtc { get; set; }
    public DateTime ExitTimestampUtc { get; set; }
    public decimal TransitTimeMs { get; set; }
    /// <summary>
    /// Null is kept distinct from zero: it is written as DBNull and read back as null.
    /// </summary>
    public decimal? MeasuredSpeedFps { get; set; }
    public decimal? MeasuredSpeedMph { get; set; }
    /// <summary>
    /// Feeds the anomaly count and rate in the locomotive health trend.
    /// </summary>
    public bool IsAnomaly { get; set; }
    public string? AnomalyReason { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>Anti-invalidation: per-loco BEMF attribution within a measurement.</summary>
public class LocoAttributionRecord
{
    public Guid LocomotiveId { get; set; }
    public int PositionInConsist { get; set; }
    /// <summary>
    /// A single character, written as one parameter per attribution row.
    /// </summary>
    public char Orientation { get; set; }
    public string ConsistRole { get; set; } = "";
    public bool WasRunningDccFwd { get; set; }
}

/// <summary>A deserialized profile entry from the DynamicCalibrationProfiles table.</summary>
public class DynamicProfileEntry
{
    public int SpeedStep { get; set; }
    public bool IsForward { get; set; }
    public string GradeBucket { get; set; } = "";
    public decimal EwmaSpeedFps { get; set; }
    public decimal EwmaSpeedMph { get; set; }
    public int MeasurementCount { get; set; }
    /// <summary>
    /// Reads as 0 when the stored value is NULL, so zero here can mean "no floor recorded".
    /// </summary>
    public decimal SafetyFloorFps { get; set; }
    public DateTime LastMeasurementUtc { get; set; }
}

/// <summary>Per-locomotive health trend (BEST-04).</summary>
public class LocomotiveHealthTrend
{
    public Guid LocomotiveId { get; set; }
    public int TotalMeasurements { get; set; }
    public int AnomalyCount { get; set; }
    /// <summary>
    /// A percentage from 0 to 100, not a fraction. For example, 3 anomalies in 20 measurements
    /// gives 15.
    /// </summary>
    public decimal AnomalyRate { get; set; }
    public decimal AverageDeviationFromStatic { get; set; }
    /// <summary>
    /// One of "Insufficient Data", "Degraded", "Watch" or "Healthy", as set by the repository.
    /// </summary>
    public string HealthStatus { get; set; } = "";
    /// <summary>
    /// At most 100 points, ordered newest first.
    /// </summary>
    public IReadOnlyList<HealthTrendPoint> TrendPoints { get; set; } = [];
    public IReadOnlyList<string> ConsistHashes { get; set; } = [];
    public DateTime? LastMeasurementUtc { get; set; }
}

/// <summary>Data point for the health trend chart.</summary>
public class HealthTrendPoint
{
    public DateTime TimestampUtc { get; set; }
    public int SpeedStep { get; set; }
    public bool IsForward { get; set; }
    public string ConsistHash { get; set; } = "";
    public bool IsAnomaly { get; set; }
    /// <summary>
    /// Always 0 as filled by the repository.
    /// </summary>
    public decimal DeviationFromStaticPercent { get; set; }
}

/// <summary>Zone route from the Bellman-Ford algorithm.</summary>
public class ZoneRoute
{
    public Guid RouteId { get; set; }
    public string EntryBlockId { get; set; } = "";
    public string ExitBlockId { get; set; } = "";
    public decimal ExitPosition { get; set; }
    public decimal ZoneDistanceFeet { get; set; }
    public ZoneRouteType ZoneRouteType { get; set; }
}

/// <summary>Route prediction result from the Bellman-Ford algorithm.</summary>
public class RoutePrediction
{
    public Guid RouteId { get; set; }
    public string EntryBlockId { get; set; } = "";
    public string ExitBlockId { get; set; } = "";
    public decimal ZoneDistanceFeet { get; set; }
    public ZoneRouteType ZoneRouteType { get; set; }
    /// <summary>
    /// The route and distance fields are only meaningful for a result marked Unique.
    /// </summary>
    public PredictionStatus Status { get; set; }
}

public enum ZoneRouteType
{
    /// <summary>
    /// The members are compared by name or value elsewhere, so renaming or reordering them can
    /// change what is stored or matched.
    /// </summary>
    P2P,
    I2I
}

public enum PredictionStatus
{
    Unique,     // exactly one viable route
    Ambiguous,  // multiple routes met criteria
    NoRoute     // no viable route from entry to exit
}
