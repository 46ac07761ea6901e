/*
 * Runs per-layout speed calibration for trains and keeps related per-layout settings for inertia
 * and operating modes. StartCalibrationRun registers a run. RecordTransit times each pass from the
 * start block to the end block, records an MPH measurement, and calls AdvanceCalibration to move
 * through passes, the reverse direction and the DCC steps. CompleteCalibrationRun averages the
 * measurements per step, builds a speed profile through InterpolateSpeedMap, appends the result to
 * the train's history and removes the run, and ApplyCalibrationResult hands a stored profile to
 * the train control service. GenerateSpeedTable prefers the most recent history entry. ProcessTick
 * drops runs whose start time is more than 30 minutes ago. All state lives in memory in concurrent
 * dictionaries keyed first by layout id.
 */
using NorraTia.Application.Interfaces;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.Simulation;

public class SpeedCalibrationService : ISpeedCalibrationService
{
    private readonly ILogger<SpeedCalibrationService> _logger;
    private readonly ITrainControlService _trainControlService;
    /// <summary>
    /// Layout id to run id to in-progress state; an entry leaves when the run is completed,
    /// cancelled or timed out.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, System.Collections.Concurrent.ConcurrentDictionary<Guid, ActiveCalibrationRun>> _activeRuns = new();
    /// <summary>
    /// Layout id to train id to results in completion order, so the last entry is the newest. The
    /// inner lists are plain List instances.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, System.Collections.Concurrent.ConcurrentDictionary<Guid, List<CalibrationResult>>> _history = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, System.Collections.Concurrent.ConcurrentDictionary<Guid, InertiaProfile>> _inertiaProfiles = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, System.Collections.Concurrent.ConcurrentDictionary<Guid, OperatingMode>> _operatingModes = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, OperatingModeLimits> _modeLimits = new();

    /// <summary>
    /// Mutable cursor for one run: which step, direction and pass is being measured, what phase it
    /// is in, and the measurements collected so far.
    /// </summary>
    private class ActiveCalibrationRun
    {
        public CalibrationRun Run { get; init; } = null!;
        public int CurrentStep { get; set; }
        public bool IsForward { get; set; } = true;
        public int CurrentPass { get; set; } = 1;
        public CalibrationPhase Phase { get; set; }
        /// <summary>
        /// Holds the start-block timestamp while a transit is being timed and is cleared once the
        /// end block is seen.
        /// </summary>
        public DateTime? TransitStartUtc { get; set; }
        public List<CalibrationMeasurement> Measurements { get; set; } = new();
        public string StatusMessage { get; set; } = null!;
    }

    public SpeedCalibrationService(
        ILogger<SpeedCalibrationService> logger,
        ITrainControlService trainControlService)
    {
        _logger = logger;
        _trainControlService = trainControlService;
    }

    /// <summary>
    /// Only records the request and sets the cursor to the first forward pass at StartStep. The
    /// request is not validated and the train is not commanded. The Initializing phase lets the
    /// first start-block transit begin timing.
    /// </summary>
    public CalibrationRun StartCalibrationRun(Guid layoutId, CalibrationRunRequest request)
    {
        var run = new CalibrationRun
        {
            TrainId = request.TrainId,
            StartBlockId = request.StartBlockId,
            EndBlockId = request.EndBlockId,
            BlockDistanceFeet = request.BlockDistanceFeet,
            StartStep = request.StartStep,
            EndStep = request.EndStep,
            StepIncrement = request.StepIncrement,
            SettleTimeMs = request.SettleTimeMs,
            PassesPerStep = request.PassesPerStep,
            IncludeReverse = request.IncludeReverse
        };

        var active = new ActiveCalibrationRun
        {
            Run = run,
            CurrentStep = request.StartStep,
            IsForward = true,
            CurrentPass = 1,
            Phase = CalibrationPhase.Initializing,
            Measurements = new List<CalibrationMeasurement>()
        };

        // GetOrAdd creates the layout's inner dictionary on first use, and the indexer stores the
        // run under its own Id.
        _activeRuns.GetOrAdd(layoutId, _ => new())[run.Id] = active;

        _logger.LogInformation("Started calibration run {RunId} for train {TrainId}: steps {Start}-{End} by {Inc}, block distance {Dist}ft",
            run.Id, run.TrainId, run.StartStep, run.EndStep, run.StepIncrement, run.BlockDistanceFeet);

        return run;
    }

    public void RecordTransit(Guid layoutId, Guid runId, string blockId, DateTime timestampUtc)
    {
        // Transits for an unknown layout or run are dropped silently.
        if (!_activeRuns.TryGetValue(layoutId, out var runs) || !runs.TryGetValue(runId, out var active))
        {
            return;
        }

        // A timing starts only in Initializing or SettlingSpeed. While the phase is ReversingDirection or ChangingStep,
        // block transits are ignored until the phase is moved back to one of these.
        if (active.Phase == CalibrationPhase.Initializing || active.Phase == CalibrationPhase.SettlingSpeed)
        {
            // Transits on any other block leave the phase unchanged.
            if (blockId == active.Run.StartBlockId)
            {
                active.TransitStartUtc = timestampUtc;
                active.Phase = CalibrationPhase.MeasuringTransit;
                active.StatusMessage = $"Measuring step {active.CurrentStep} pass {active.CurrentPass} ({(active.IsForward ? "fwd" : "rev")})";
            }
        }
        else if (active.Phase == CalibrationPhase.MeasuringTransit)
        {
            // The end block counts only after a start timestamp was recorded, so a stray end-block
            // report cannot produce a measurement.
            if (blockId == active.Run.EndBlockId && active.TransitStartUtc.HasValue)
            {
                var transitTime = timestampUtc - active.TransitStartUtc.Value;
                // With a zero or negative transit time no measurement is added and the cursor does
                // not advance, but the start timestamp is still cleared below.
                if (transitTime.TotalSeconds > 0)
                {
                    // For example, a 10 ft block crossed in 2 s gives 10/5280 ≈ 0.001894 mi over
                    // 2/3600 ≈ 0.000556 h, which is about 3.41 MPH.
                    var distanceMiles = active.Run.BlockDistanceFeet / 5280m;
                    var hours = (decimal)transitTime.TotalHours;
                    var mph = hours > 0 ? distanceMiles / hours : 0m;

                    var measurement = new CalibrationMeasurement
                    {
                        DccStep = active.CurrentStep,
                        IsForward = active.IsForward,
                        PassNumber = active.CurrentPass,
                        TransitTime = transitTime,
                        DistanceFeet = active.Run.BlockDistanceFeet,
                        CalculatedMph = mph,
                        MeasuredAtUtc = timestampUtc
                    };

                    active.Measurements.Add(measurement);
                    _logger.LogDebug("Calibration {RunId}: Step {Step} {Dir} pass {Pass} = {Mph:F1} MPH ({Time:F2}s)",
                        runId, active.CurrentStep, active.IsForward ? "fwd" : "rev", active.CurrentPass, mph, transitTime.TotalSeconds);

                    // The cursor is advanced only after the measurement is stored with the current
                    // step, direction and pass.
                    AdvanceCalibration(active);
                }
                active.TransitStartUtc = null;
            }
        }
    }

    /// <summary>
    /// Order of progression is all passes at the current step and direction, then reverse once from
    /// forward, then the next step in forward, and finally Complete. For example, steps 10 to 20 by
    /// 10 with 2 passes and reverse give 10 fwd p1, p2, rev p1, p2, then 20 fwd p1, p2, rev p1, p2.
    /// </summary>
    private void AdvanceCalibration(ActiveCalibrationRun active)
    {
        if (active.CurrentPass < active.Run.PassesPerStep)
        {
            active.CurrentPass++;
            active.Phase = CalibrationPhase.SettlingSpeed;
            active.StatusMessage = $"Settling for pass {active.CurrentPass} at step {active.CurrentStep}";
        }
        else if (active.Run.IncludeReverse && active.IsForward)
        {
            active.IsForward = false;
            active.CurrentPass = 1;
            active.Phase = CalibrationPhase.ReversingDirection;
            active.StatusMessage = $"Reversing for step {active.CurrentStep}";
        }
        else if (active.CurrentStep + active.Run.StepIncrement <= active.Run.EndStep)
        {
            active.CurrentStep += active.Run.StepIncrement;
            active.IsForward = true;
            active.CurrentPass = 1;
            active.Phase = CalibrationPhase.ChangingStep;
            active.StatusMessage = $"Advancing to step {active.CurrentStep}";
        }
        else
        {
            active.Phase = CalibrationPhase.Complete;
            active.StatusMessage = "Calibration complete — ready to finalize";
        }
    }

    /// <summary>
    /// Can be called in any phase and finalizes whatever measurements exist; it throws when the run
    /// is not active.
    /// </summary>
    public CalibrationResult CompleteCalibrationRun(Guid layoutId, Guid runId)
    {
        if (!_activeRuns.TryGetValue(layoutId, out var runs) || !runs.TryGetValue(runId, out var active))
        {
            throw new InvalidOperationException($"No active calibration run {runId}");
        }

        var forwardSpeedMap = new Dictionary<int, decimal>();
        var reverseSpeedMap = new Dictionary<int, decimal>();

        // Several passes at one step and direction are reduced to their mean MPH, kept separately
        // for forward and reverse.
        foreach (var stepGroup in active.Measurements.GroupBy(m => m.DccStep))
        {
            var fwd = stepGroup.Where(m => m.IsForward).ToList();
            var rev = stepGroup.Where(m => !m.IsForward).ToList();

            if (fwd.Any())
            {
                forwardSpeedMap[stepGroup.Key] = fwd.Average(m => m.CalculatedMph);
            }
            if (rev.Any())
            {
                reverseSpeedMap[stepGroup.Key] = rev.Average(m => m.CalculatedMph);
            }
        }

        // DefaultIfEmpty(0) makes the maximum 0 instead of throwing when no measurements exist in
        // that direction.
        var maxFwd = forwardSpeedMap.Values.DefaultIfEmpty(0).Max();
        var maxRev = reverseSpeedMap.Values.DefaultIfEmpty(0).Max();

        // The profile uses only forward data, interpolated over steps 0 through EndStep.
        // ReverseTrim is maxRev / maxFwd, for example 36 / 40 = 0.9, and falls back to 1.0 when
        // either maximum is 0.
        var profile = new SpeedProfile
        {
            TotalSteps = active.Run.EndStep,
            StepToMph = InterpolateSpeedMap(forwardSpeedMap, active.Run.EndStep),
            ForwardTrim = 1.0m,
            ReverseTrim = maxFwd > 0 && maxRev > 0 ? maxRev / maxFwd : 1.0m
        };

        // ForwardReverseRatio only checks maxFwd, so with no reverse measurements it is 0 while
        // the profile's ReverseTrim stays 1.0.
        var result = new CalibrationResult
        {
            TrainId = active.Run.TrainId,
            MeasurementCount = active.Measurements.Count,
            TotalRunTime = DateTime.UtcNow - active.Run.StartedAtUtc,
            Measurements = active.Measurements,
            ForwardSpeedMap = forwardSpeedMap,
            ReverseSpeedMap = reverseSpeedMap,
            MaxForwardMph = maxFwd,
            MaxReverseMph = maxRev,
            ForwardReverseRatio = maxFwd > 0 ? maxRev / maxFwd : 1.0m,
            GeneratedProfile = profile
        };

        // The result is stored in history before the run is removed, so ApplyCalibrationResult can
        // find it by Id afterwards.
        _history.GetOrAdd(layoutId, _ => new())
            .GetOrAdd(active.Run.TrainId, _ => new())
            .Add(result);

        runs.TryRemove(runId, out _);
        _logger.LogInformation("Completed calibration run {RunId}: {Count} measurements, max fwd {MaxFwd:F1} MPH, max rev {MaxRev:F1} MPH",
            runId, result.MeasurementCount, maxFwd, maxRev);

        return result;
    }

    /// <summary>
    /// Cancelling an unknown run is a no-op, and a cancelled run leaves nothing in history.
    /// </summary>
    public void CancelCalibrationRun(Guid layoutId, Guid runId)
    {
        if (_activeRuns.TryGetValue(layoutId, out var runs))
        {
            runs.TryRemove(runId, out _);
        }
    }

    public CalibrationRunStatus? GetCalibrationRunStatus(Guid layoutId, Guid runId)
    {
        if (!_activeRuns.TryGetValue(layoutId, out var runs) || !runs.TryGetValue(runId, out var active))
        {
            return null;
        }

        // Counts the steps the run will visit; for example, 10 to 30 by 10 gives 20 / 10 + 1 = 3.
        // Integer division matches AdvanceCalibration's stop rule, and a StepIncrement of 0 throws
        // DivideByZeroException here.
        var totalSteps = (active.Run.EndStep - active.Run.StartStep) / active.Run.StepIncrement + 1;
        // Passes per step, doubled when reverse is included; 2 passes with reverse give 4, so 3
        // steps expect 12 measurements.
        var totalPasses = active.Run.PassesPerStep * (active.Run.IncludeReverse ? 2 : 1);

        var measurementsCollected = active.Measurements.Count;
        var expectedMeasurements = totalSteps * totalPasses;
        // For example, 6 of 12 measurements gives 50%.
        var progressPercent = expectedMeasurements > 0 ? ((decimal)measurementsCollected * 100m / expectedMeasurements) : 0m;

        return new CalibrationRunStatus
        {
            RunId = runId,
            TrainId = active.Run.TrainId,
            Phase = active.Phase,
            CurrentStep = active.CurrentStep,
            TotalSteps = totalSteps,
            IsForwardPass = active.IsForward,
            CurrentPassNumber = active.CurrentPass,
            TotalPasses = totalPasses,
            ProgressPercent = progressPercent,
            MeasurementsCollected = measurementsCollected,
            ElapsedTime = DateTime.UtcNow - active.Run.StartedAtUtc,
            StatusMessage = active.StatusMessage
        };
    }

    /// <summary>
    /// Returns a read-only view over the live history list, or an empty array when the layout or
    /// train has none.
    /// </summary>
    public IReadOnlyList<CalibrationResult> GetCalibrationHistory(Guid layoutId, Guid trainId)
    {
        if (_history.TryGetValue(layoutId, out var histories) && histories.TryGetValue(trainId, out var history))
        {
            return history.AsReadOnly();
        }
        return Array.Empty<CalibrationResult>();
    }

    /// <summary>
    /// Looks the result up only in this layout's and train's history, so an Id from another train
    /// is reported as not found.
    /// </summary>
    public void ApplyCalibrationResult(Guid layoutId, Guid trainId, Guid calibrationResultId)
    {
        var result = GetCalibrationHistory(layoutId, trainId).FirstOrDefault(r => r.Id == calibrationResultId);
        if (result == null)
        {
            throw new InvalidOperationException($"Calibration result {calibrationResultId} not found");
        }

        _trainControlService.SetSpeedProfile(layoutId, trainId, result.GeneratedProfile);
        _logger.LogInformation("Applied calibration result {ResultId} to train {TrainId}", calibrationResultId, trainId);
    }

    public void SetInertiaProfile(Guid layoutId, Guid trainId, InertiaProfile profile)
    {
        _inertiaProfiles.GetOrAdd(layoutId, _ => new())[trainId] = profile;
    }

    /// <summary>
    /// Returns a Medium preset when none is stored, which is why callers here treat the result as
    /// non-null.
    /// </summary>
    public InertiaProfile? GetInertiaProfile(Guid layoutId, Guid trainId)
    {
        if (_inertiaProfiles.TryGetValue(layoutId, out var profiles) && profiles.TryGetValue(trainId, out var profile))
        {
            return profile;
        }
        return new InertiaProfile { Preset = InertiaPreset.Medium };
    }

    /// <summary>
    /// Moves currentSpeed toward targetSpeed by rate × curve multiplier × elapsed seconds, rounded
    /// up and clamped so it never passes the target. For example, with rate 2, multiplier 1.5 and
    /// 0.5 s, 1.5 rounds up to 2, so 10 toward 30 gives 12.
    /// </summary>
    public int CalculateInertiaSpeed(Guid layoutId, Guid trainId, int currentSpeed, int targetSpeed, TimeSpan elapsed)
    {
        if (currentSpeed == targetSpeed)
        {
            return currentSpeed;
        }

        var inertia = GetInertiaProfile(layoutId, trainId);
        // The None preset jumps straight to the target speed.
        if (inertia!.Preset == InertiaPreset.None)
        {
            return targetSpeed;
        }

        var elapsedSeconds = (decimal)elapsed.TotalSeconds;
        // A zero or negative elapsed time leaves the speed unchanged.
        if (elapsedSeconds <= 0)
        {
            return currentSpeed;
        }

        var isAccelerating = targetSpeed > currentSpeed;
        var rate = isAccelerating ? inertia.AccelerationRate : inertia.DecelerationRate;

        // Use custom curve if configured, otherwise use linear
        var customCurve = isAccelerating ? inertia.CustomAccelerationCurve : inertia.CustomDecelerationCurve;
        var curveMultiplier = 1.0m;

        // Picks the curve point whose SpeedMph is nearest the current speed. On ties, OrderBy is
        // stable, so the earliest point in the list wins.
        if (customCurve.Count > 0)
        {
            // Find closest point
            var closest = customCurve.OrderBy(p => Math.Abs(p.SpeedMph - currentSpeed)).FirstOrDefault();
            if (closest != null)
            {
                curveMultiplier = closest.RateMultiplier;
            }
        }

        // Calculate max speed change for this elapsed time
        var maxChangeMph = rate * curveMultiplier * elapsedSeconds;

        if (isAccelerating)
        {
            // Ceiling means any positive rate moves the speed by at least 1 per call, while a rate
            // of 0 leaves it where it is.
            var newSpeed = currentSpeed + (int)Math.Ceiling(maxChangeMph);
            return Math.Min(newSpeed, targetSpeed);
        }
        else
        {
            var newSpeed = currentSpeed - (int)Math.Ceiling(maxChangeMph);
            return Math.Max(newSpeed, targetSpeed);
        }
    }

    /// <summary>
    /// The source map is chosen in order: the newest calibration's forward map, then the train's
    /// current profile, then an empty map.
    /// </summary>
    public DccSpeedTable GenerateSpeedTable(Guid layoutId, Guid trainId, SpeedTableOptions options)
    {
        var profile = _trainControlService.GetSpeedProfile(layoutId, trainId);
        var history = GetCalibrationHistory(layoutId, trainId);
        var latestCalibration = history.LastOrDefault();

        Dictionary<int, decimal> speedMap = latestCalibration?.ForwardSpeedMap ??
            (profile?.StepToMph.ToDictionary(kv => kv.Key, kv => (decimal)kv.Value) ?? new Dictionary<int, decimal>());

        // Without an explicit maximum, the fastest mapped speed is used, or 0 when the map is
        // empty.
        var maxSpeed = options.MaxSpeedMph ?? (speedMap.Values.DefaultIfEmpty(0).Max());
        var minSpeed = options.MinSpeedMph ?? 0m;

        var adjustedSteps = new Dictionary<int, int>();
        var dccValues = new Dictionary<int, int>();

        // Produces TotalSteps + 1 entries, from 0 through TotalSteps. A TotalSteps of 0 makes the
        // decimal division below throw DivideByZeroException.
        for (int step = 0; step <= options.TotalSteps; step++)
        {
            var t = (decimal)step / options.TotalSteps;
            decimal curve;

            // Each curve maps t from 0 to 1 onto 0 to 1. At t = 0.5, Logarithmic gives log10(5.5)
            // ≈ 0.74, Exponential gives 0.25, and both SCurve and Linear give 0.5.
            switch (options.CurveType)
            {
                case SpeedCurveType.Logarithmic:
                    curve = (decimal)Math.Log(1 + (double)t * 9) / (decimal)Math.Log(10);
                    break;
                case SpeedCurveType.Exponential:
                    curve = t * t;
                    break;
                case SpeedCurveType.SCurve:
                    curve = (decimal)(3 * Math.Pow((double)t, 2) - 2 * Math.Pow((double)t, 3));
                    break;
                default:
                    curve = t;
                    break;
            }

            // For example, min 0, max 40 and a curve value of 0.25 give 10 MPH.
            var speed = minSpeed + (maxSpeed - minSpeed) * curve;
            adjustedSteps[step] = (int)Math.Round(speed);

            // Picks the measured step whose MPH is nearest the target speed, with ties going to
            // the first in map enumeration order. With no map or a zero speed, the step maps to
            // itself.
            if (speedMap.Count > 0 && speed > 0)
            {
                var closest = speedMap.OrderBy(kv => Math.Abs(kv.Value - speed)).First();
                dccValues[step] = closest.Key;
            }
            else
            {
                dccValues[step] = step;
            }
        }

        return new DccSpeedTable
        {
            TrainId = trainId,
            TotalSteps = options.TotalSteps,
            StepToMph = adjustedSteps,
            StepToDccValue = dccValues,
            CurveType = options.CurveType
        };
    }

    /// <summary>
    /// For every whole MPH from 0 to TargetMaxMph, maps the lead's step at that speed to each
    /// train's step at the same speed. A train without a profile uses the MPH value itself as its
    /// step.
    /// </summary>
    public ConsistSpeedTable GenerateConsistSpeedTable(Guid layoutId, ConsistSpeedMatchRequest request)
    {
        var leadProfile = _trainControlService.GetSpeedProfile(layoutId, request.LeadLocomotiveId);
        var mappings = new Dictionary<Guid, Dictionary<int, int>>();

        foreach (var trainId in request.TrainIds)
        {
            var profile = _trainControlService.GetSpeedProfile(layoutId, trainId);
            var stepMapping = new Dictionary<int, int>();

            for (int mph = 0; mph <= request.TargetMaxMph; mph++)
            {
                var leadStep = leadProfile != null ?
                    _trainControlService.MphToDccStep(layoutId, request.LeadLocomotiveId, mph) : mph;

                var locoStep = profile != null ?
                    _trainControlService.MphToDccStep(layoutId, trainId, mph) : mph;

                // When several speeds map to the same lead step, the later and higher MPH
                // overwrites the earlier entry.
                stepMapping[leadStep] = locoStep;
            }

            mappings[trainId] = stepMapping;
        }

        return new ConsistSpeedTable
        {
            LeadLocomotiveId = request.LeadLocomotiveId,
            LocomotiveStepMappings = mappings,
            TargetMaxMph = request.TargetMaxMph
        };
    }

    public void SetOperatingMode(Guid layoutId, Guid trainId, OperatingMode mode)
    {
        _operatingModes.GetOrAdd(layoutId, _ => new())[trainId] = mode;
    }

    public OperatingMode GetOperatingMode(Guid layoutId, Guid trainId)
    {
        if (_operatingModes.TryGetValue(layoutId, out var modes) && modes.TryGetValue(trainId, out var mode))
        {
            return mode;
        }
        // Trains with no stored mode run as Normal.
        return OperatingMode.Normal;
    }

    public int GetEffectiveMaxSpeed(Guid layoutId, Guid trainId)
    {
        var mode = GetOperatingMode(layoutId, trainId);
        var limits = GetOperatingModeLimits(layoutId);
        return limits.GetMaxSpeed(mode);
    }

    public void ConfigureOperatingModeLimits(Guid layoutId, OperatingModeLimits limits)
    {
        _modeLimits[layoutId] = limits;
    }

    public OperatingModeLimits GetOperatingModeLimits(Guid layoutId)
    {
        // An unconfigured layout gets a fresh OperatingModeLimits on each call, and it is not
        // stored.
        return _modeLimits.TryGetValue(layoutId, out var limits) ? limits : new OperatingModeLimits();
    }

    /// <summary>
    /// The elapsed argument is not used. The timeout counts from StartedAtUtc regardless of
    /// progress.
    /// </summary>
    public void ProcessTick(Guid layoutId, TimeSpan elapsed)
    {
        // Drop calibration runs that have timed out
        if (_activeRuns.TryGetValue(layoutId, out var runs))
        {
            // ToList takes a snapshot first, so entries are removed while iterating the copy
            // rather than the live dictionary.
            var expiredRuns = runs.Values.Where(r =>
                (DateTime.UtcNow - r.Run.StartedAtUtc).TotalMinutes > 30).ToList();

            foreach (var run in expiredRuns)
            {
                _logger.LogWarning("Calibration run {RunId} timed out after 30 minutes", run.Run.Id);
                runs.TryRemove(run.Run.Id, out _);
            }
        }
    }

    /// <summary>
    /// Turns averaged MPH per measured step into whole MPH for every step from 0 through
    /// totalSteps. Math.Round uses banker's rounding, so 8.5 becomes 8.
    /// </summary>
    private static Dictionary<int, int> InterpolateSpeedMap(Dictionary<int, decimal> raw, int totalSteps)
    {
        if (raw.Count == 0) return new();

        var sorted = raw.OrderBy(kv => kv.Key).ToList();
        var result = new Dictionary<int, int>();

        for (int step = 0; step <= totalSteps; step++)
        {
            if (raw.TryGetValue(step, out var val))
            {
                result[step] = (int)Math.Round(val);
                continue;
            }

            // When no measured step is at or below this step, LastOrDefault yields a default pair
            // with Key 0 and Value 0.
            var lower = sorted.LastOrDefault(kv => kv.Key <= step);
            var upper = sorted.FirstOrDefault(kv => kv.Key >= step);

            // Below the first measured step, speed is scaled linearly from 0 at step 0. With step
            // 10 at 5.0 MPH, step 5 gives 5 × 5 / 10 = 2.5, which rounds to 2.
            if (lower.Key == 0 && !raw.ContainsKey(0))
            {
                result[step] = upper.Key > 0 ? (int)Math.Round(upper.Value * step / upper.Key) : 0;
            }
            else if (upper.Key == lower.Key)
            {
                result[step] = (int)Math.Round(lower.Value);
            }
            else
            {
                // Between two measured steps the value is interpolated linearly. With step 10 at
                // 5.0 and step 20 at 12.0, step 15 gives t = 0.5 and 8.5, which rounds to 8.
                var t = (decimal)(step - lower.Key) / (upper.Key - lower.Key);
                var interpolated = lower.Value + (upper.Value - lower.Value) * t;
                result[step] = (int)Math.Round(interpolated);
            }
        }

        return result;
    }
}
