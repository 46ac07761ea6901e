namespace NorraTia.Application.Interfaces;

/// <summary>
/// What a calibration run measures: transits from StartBlockId to EndBlockId (BlockDistanceFeet
/// apart) at DCC steps StartStep..EndStep by StepIncrement, PassesPerStep times each.
/// </summary>
public class CalibrationRunRequest
{
    public Guid TrainId { get; init; }
    public string StartBlockId { get; init; } = string.Empty;
    public string EndBlockId { get; init; } = string.Empty;
    public decimal BlockDistanceFeet { get; init; }
    public int StartStep { get; init; }
    public int EndStep { get; init; }
    public int StepIncrement { get; init; }
    public int SettleTimeMs { get; init; }
    public int PassesPerStep { get; init; }
    public bool IncludeReverse { get; init; }
}

/// <summary>
/// A started calibration run (held in memory, not the stored <c>Domain.Entities.CalibrationRun</c>).
/// </summary>
public class CalibrationRun : CalibrationRunRequest
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTime StartedAtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>One timed transit at one DCC step.</summary>
public class CalibrationMeasurement
{
    public int DccStep { get; init; }
    public bool IsForward { get; init; }
    public int PassNumber { get; init; }
    public TimeSpan TransitTime { get; init; }
    public decimal DistanceFeet { get; init; }
    public decimal CalculatedMph { get; init; }
    public DateTime MeasuredAtUtc { get; init; }
}

/// <summary>Speeds per step derived from a completed run, and the profile built from them.</summary>
public class CalibrationResult
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid TrainId { get; init; }
    public int MeasurementCount { get; init; }
    public TimeSpan TotalRunTime { get; init; }
    public List<CalibrationMeasurement> Measurements { get; init; } = new();
    public Dictionary<int, decimal> ForwardSpeedMap { get; init; } = new();
    public Dictionary<int, decimal> ReverseSpeedMap { get; init; } = new();
    public decimal MaxForwardMph { get; init; }
    public decimal MaxReverseMph { get; init; }
    public decimal ForwardReverseRatio { get; init; }
    public SpeedProfile GeneratedProfile { get; init; } = new();
}

public class CalibrationRunStatus
{
    public Guid RunId { get; init; }
    public Guid TrainId { get; init; }
    public CalibrationPhase Phase { get; init; }
    public int CurrentStep { get; init; }
    public int TotalSteps { get; init; }
    public bool IsForwardPass { get; init; }
    public int CurrentPassNumber { get; init; }
    public int TotalPasses { get; init; }
    public decimal ProgressPercent { get; init; }
    public int MeasurementsCollected { get; init; }
    public TimeSpan ElapsedTime { get; init; }
    public string StatusMessage { get; init; } = string.Empty;
}

/// <summary>Rate multiplier that applies near a given speed.</summary>
public class InertiaCurvePoint
{
    public decimal SpeedMph { get; init; }
    public decimal RateMultiplier { get; init; } = 1.0m;
}

/// <summary>How fast a train may change speed, in MPH per second.</summary>
public class InertiaProfile
{
    public InertiaPreset Preset { get; init; }
    public decimal AccelerationRate { get; init; }
    public decimal DecelerationRate { get; init; }
    public List<InertiaCurvePoint> CustomAccelerationCurve { get; init; } = new();
    public List<InertiaCurvePoint> CustomDecelerationCurve { get; init; } = new();
}

public class SpeedTableOptions
{
    public int TotalSteps { get; init; } = 128;
    public SpeedCurveType CurveType { get; init; }
    public decimal? MinSpeedMph { get; init; }
    public decimal? MaxSpeedMph { get; init; }
}

public class DccSpeedTable
{
    public Guid TrainId { get; init; }
    public int TotalSteps { get; init; }
    public Dictionary<int, int> StepToMph { get; init; } = new();
    public Dictionary<int, int> StepToDccValue { get; init; } = new();
    public SpeedCurveType CurveType { get; init; }
}

public class ConsistSpeedMatchRequest
{
    public Guid LeadLocomotiveId { get; init; }
    public List<Guid> TrainIds { get; init; } = new();
    public int TargetMaxMph { get; init; }
}

/// <summary>Per locomotive: lead unit's DCC step → that unit's DCC step.</summary>
public class ConsistSpeedTable
{
    public Guid LeadLocomotiveId { get; init; }
    public Dictionary<Guid, Dictionary<int, int>> LocomotiveStepMappings { get; init; } = new();
    public int TargetMaxMph { get; init; }
}

/// <summary>
/// Speed cap per operating mode; a mode without an entry is not capped.
/// </summary>
public class OperatingModeLimits
{
    public Dictionary<OperatingMode, int> MaxSpeedByMode { get; init; } = new();

    public int GetMaxSpeed(OperatingMode mode) =>
        MaxSpeedByMode.TryGetValue(mode, out var max) ? max : int.MaxValue;
}
