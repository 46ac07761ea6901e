namespace NorraTia.Application.Interfaces;

// ============================================================================
// Data Models
// ============================================================================

/// <summary>
/// A calibration zone entry point (start positioner or ERR block).
/// </summary>
public class MeasurementZone
{
    /// <summary>Unique zone identifier — SHA256 hash of the entry/exit block IDs.</summary>
    public string ZoneId { get; init; } = string.Empty;

    /// <summary>Block ID of the start positioner or entry ERR block.</summary>
    public string EntryBlockId { get; init; } = string.Empty;

    /// <summary>Block ID of the end ERR block.</summary>
    public string ExitBlockId { get; init; } = string.Empty;

    /// <summary>Measured distance between entry and exit blocks in feet.</summary>
    public decimal DistanceFeet { get; init; }

    /// <summary>Average grade percentage across the zone. Null if grade data unavailable.</summary>
    public float? GradePercent { get; init; }

    /// <summary>Whether this zone is traversable in both directions.</summary>
    public bool IsReversible { get; init; }

    /// <summary>Quality score (0.0–1.0) based on block type reliability and measurement consistency.</summary>
    public decimal QualityScore { get; init; }
}

/// <summary>
/// A dynamic calibration profile for a locomotive/consist combination.
/// </summary>
public class DynamicCalibrationProfile
{
    /// <summary>Consist description, e.g. "2xMP15DC-GP60M".</summary>
    public string ConsistDescription { get; init; }

    /// <summary>SHA256 hash of the sorted locomotive IDs in the consist.</summary>
    public string ConsistHash { get; init; } = string.Empty;

    /// <summary>Total number of measurements used to build this profile.</summary>
    public int TotalMeasurements { get; init; }

    /// <summary>UTC timestamp of the most recent measurement.</summary>
    public DateTime LastMeasurementUtc { get; init; }

    /// <summary>Whether this profile is currently active.</summary>
    public bool IsActive { get; init; } = true;

    /// <summary>Confidence level (0.0–1.0) based on measurement count and consistency.</summary>
    public decimal ConfidenceLevel { get; init; }

    /// <summary>Calibration entries keyed by Speed Step and Direction.</summary>
    public IReadOnlyList<DynamicProfileEntry> Entries { get; init; } = Array.Empty<DynamicProfileEntry>();
}

/// <summary>
/// A single calibration entry for a specific Speed Step + Direction + Grade bucket.
/// </summary>
public class DynamicProfileEntry
{
    /// <summary>
    /// Together with IsForward and GradeBucket, this identifies one cell of the profile.
    /// </summary>
    public int SpeedStep { get; init; }
    public bool IsForward { get; init; }

    /// <summary>EWMA-calculated speed in feet per second.</summary>
    public decimal EwmaSpeedFps { get; init; }

    /// <summary>EWMA-calculated speed in MPH (derived).</summary>
    public decimal EwmaSpeedMph { get; init; }

    /// <summary>Number of measurements recorded for this cell.</summary>
    public int MeasurementCount { get; init; }

    /// <summary>
    /// Safety floor: the longest transit time ever recorded for this cell.
    /// </summary>
    public decimal SafetyFloorFps { get; init; }

    /// <summary>UTC timestamp of the last measurement in this cell.</summary>
    public DateTime LastMeasurementUtc { get; init; }

    /// <summary>Grade bucket classification: "Level", "Uphill", "Downhill".</summary>
    public string GradeBucket { get; init; } = "Level";
}

/// <summary>
/// A raw calibration measurement recorded during zone transit.
/// </summary>
public class DynamicCalibrationMeasurement
{
    public Guid Id { get; init; }
    /// <summary>The layout the measurement was taken on.</summary>
    public Guid LayoutId { get; init; }
    public Guid TrainId { get; init; }
    public Guid LeadLocomotiveId { get; init; }
    /// <summary>
    /// Same hash form as DynamicCalibrationProfile.ConsistHash, so the two can be compared
    /// directly.
    /// </summary>
    public string ConsistHash { get; init; } = string.Empty;
    public string EntryBlockId { get; init; } = string.Empty;
    public string ExitBlockId { get; init; } = string.Empty;
    public decimal ZoneDistanceFeet { get; init; }
    /// <summary>
    /// SpeedStep, IsForward and GradeBucket together name the same cell as a DynamicProfileEntry.
    /// </summary>
    public int SpeedStep { get; init; }
    public bool IsForward { get; init; }
    public float? GradePercent { get; init; }
    /// <summary>
    /// Uses the same "Level", "Uphill" and "Downhill" strings as DynamicProfileEntry.GradeBucket,
    /// so a different spelling would not match that entry's bucket.
    /// </summary>
    public string GradeBucket { get; init; } = "Level";
    /// <summary>
    /// Both timestamps are UTC. Exit must be later than entry for the transit time to be positive.
    /// </summary>
    public DateTime EntryTimestampUtc { get; init; }
    public DateTime ExitTimestampUtc { get; init; }
    /// <summary>
    /// Transit time in milliseconds, spanning EntryTimestampUtc to ExitTimestampUtc. With
    /// ZoneDistanceFeet it gives speed: 300 ft over 10,000 ms is 30 fps.
    /// </summary>
    public decimal TransitTimeMs { get; init; }
    /// <summary>
    /// Null when no speed is recorded for this transit. Feet per second times 3600/5280 gives MPH,
    /// so 30 fps is about 20.45 MPH.
    /// </summary>
    public decimal? MeasuredSpeedFps { get; init; }
    public decimal? MeasuredSpeedMph { get; init; }

    /// <summary>Whether this measurement was flagged as anomalous (slip event, sensor glitch).</summary>
    public bool IsAnomaly { get; init; }
    /// <summary>
    /// Only meaningful when IsAnomaly is true.
    /// </summary>
    public string? AnomalyReason { get; init; }
    public DateTime CreatedAt { get; init; }
}

/// <summary>
/// Health trend data for a locomotive's calibration over time.
/// </summary>
public class LocomotiveHealthTrend
{
    public Guid LocomotiveId { get; init; }
    public int TotalMeasurements { get; init; }
    public int AnomalyCount { get; init; }
    /// <summary>
    /// Read alongside AnomalyCount and TotalMeasurements. For example, 3 anomalies in 60
    /// measurements is 0.05.
    /// </summary>
    public decimal AnomalyRate { get; init; }
    public decimal AverageDeviationFromStatic { get; init; }
    /// <summary>
    /// Null when the locomotive has no measurements.
    /// </summary>
    public DateTime? LastMeasurementUtc { get; init; }
    /// <summary>
    /// A plain string, so readers must match these exact words. "Unknown" stays until a status is
    /// assigned.
    /// </summary>
    public string HealthStatus { get; init; } = "Unknown"; // Good, Degrading, Critical
    public IReadOnlyList<HealthTrendPoint> TrendPoints { get; init; } = Array.Empty<HealthTrendPoint>();

    /// <summary>All distinct consist hashes this locomotive has been calibrated with.</summary>
    public IReadOnlyList<string> ConsistHashes { get; init; } = Array.Empty<string>();
}

/// <summary>
/// A single data point in the health trend timeline.
/// </summary>
public class HealthTrendPoint
{
    public DateTime TimestampUtc { get; init; }
    /// <summary>
    /// A percentage relative to the static value, so 105 fps against 100 fps static is 5.
    /// </summary>
    public decimal DeviationFromStaticPercent { get; init; }
    public int SpeedStep { get; init; }
    public bool IsForward { get; init; }
    public bool IsAnomaly { get; init; }

    /// <summary>SHA256 hash of the consist at this measurement point.</summary>
    public string ConsistHash { get; init; } = string.Empty;
}

/// <summary>
/// A calibration alert (degradation, stale, new consist, etc.).
/// </summary>
public class CalibrationAlert
{
    public Guid Id { get; init; }
    /// <summary>
    /// Both the locomotive and the consist are optional, so an alert may name either one, both, or
    /// neither.
    /// </summary>
    public Guid? LocomotiveId { get; init; }
    public string? ConsistHash { get; init; }
    /// <summary>
    /// A free string rather than an enum. Any code that checks it must use these exact words.
    /// </summary>
    public string AlertType { get; init; } = string.Empty; // Degradation, Stale, NewConsist, ComplianceFailure
    /// <summary>
    /// The default is "Info", so an alert created without a severity is the lowest level.
    /// </summary>
    public string Severity { get; init; } = "Info";       // Info, Warning, Critical
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Null for alert types that carry no deviation, such as Stale.
    /// </summary>
    public decimal? DeviationPercent { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    /// <summary>
    /// An init-only property, so acknowledging an alert means creating a new instance.
    /// </summary>
    public bool IsAcknowledged { get; init; }
}
