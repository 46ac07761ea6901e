/*
 * Turns block-to-block transitions into measured train speeds and keeps per-layout state built
 * from them: smoothed speed profiles per consist, a capped measurement history per locomotive, and
 * an alert list. OnBlockTransition stores one entry record per train; the train's next transition
 * out of that same block calls RecordMeasurement. RecordMeasurement divides a fixed 12 ft distance
 * by the elapsed time, flags implausible speeds, and feeds good readings into an EWMA accumulator
 * keyed by consist hash, speed step, direction and grade. Measurements are dropped unless
 * NotifyConsistChanged has registered a fingerprint for the train first. Query methods read those
 * accumulators and histories; shared lists and accumulators are guarded by locking on the object
 * itself.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Dynamic calibration service.
/// Measures real locomotive speed along zone segments using block transition events
/// and builds smoothed calibration profiles per consist.
///
/// ARCHITECTURE:
/// 1. Block transition forms zone pair (ENTRY → EXIT)
/// 2. Measurement = zone_distance / transit_time = actual locomotive speed
/// 3. Implausible measurements are flagged as anomalies and raise alerts
/// 4. EWMA smoothing → stable consist fingerprint profiles
/// 5. Measurements are fanned out to every locomotive of the consist for health trends
/// </summary>
public class DynamicCalibrationService : IDynamicCalibrationService, IBlockTransitionObserver
{
    // ─── Constants ──────────────────────────────────────────────────────────

    private const decimal EwmaAlpha = 0.3m;
    private const decimal AnomalyThreshold = 0.40m;
    /// <summary>
    /// GetActiveProfile multiplies each entry's smoothed speed by this to get its safety floor,
    /// e.g. 2.0 fps gives 2.3 fps.
    /// </summary>
    private const decimal SafetyFloorMultiplier = 1.15m;
    /// <summary>
    /// DiscoverMeasurementZones keeps only candidate zones at least this long.
    /// </summary>
    private const decimal MinZoneDistanceFeet = 6.0m;
    /// <summary>
    /// An accumulator needs at least this many accepted readings before GetActiveProfile,
    /// GetEffectiveSpeed or GetCorrectionFactor will use it; below that they report null or the
    /// neutral 1.0.
    /// </summary>
    private const int MinMeasurementsForProfile = 3;
    /// <summary>
    /// Each locomotive's history list is trimmed to this many entries by dropping the oldest once
    /// the count exceeds it.
    /// </summary>
    private const int MaxMeasurementsPerLocomotiveHistory = 200;

    // ─── Dependencies ───────────────────────────────────────────────────────

    private readonly IBlockOccupancyService _blockOccupancyService;
    private readonly ILogger<DynamicCalibrationService> _logger;

    public DynamicCalibrationService(
        IBlockOccupancyService blockOccupancyService,
        ILogger<DynamicCalibrationService> logger)
    {
        _blockOccupancyService = blockOccupancyService;
        _logger = logger;
    }

    #region State — Per Layout

    // Zone registry: layoutId → list of discovered measurement zones
    private readonly ConcurrentDictionary<Guid, List<MeasurementZone>> _zones = new();

    // Active consist tracking: layoutId → (trainId → ConsistFingerprint)
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, ConsistFingerprint>> _consists = new();

    // Dynamic calibration profiles: layoutId → (consistHash → (entryKey → EwmaAccumulator))
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, ConcurrentDictionary<string, EwmaAccumulator>>> _profiles = new();

    // Zone entry tracking: layoutId → (trainId → BlockEntryRecord)
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, BlockEntryRecord>> _pendingEntries = new();

    // Locomotive measurement history: layoutId → (locomotiveId → List<Measurement>)
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, List<DynamicCalibrationMeasurement>>> _locoMeasurements = new();

    // Alert buffer: layoutId → List<CalibrationAlert>
    private readonly ConcurrentDictionary<Guid, List<CalibrationAlert>> _alerts = new();

    // Measurement buffer
    private readonly ConcurrentQueue<DynamicCalibrationMeasurement> _measurementBuffer = new();

    #endregion

    #region Internal types

    /// <summary>
    /// Marks the moment a moving train entered a block, at most one per train per layout; the
    /// train's next transition consumes it to time the crossing.
    /// </summary>
    private sealed class BlockEntryRecord
    {
        public Guid TrainId { get; init; }
        public string BlockId { get; init; } = string.Empty;
        public int SpeedStep { get; init; }
        public bool IsForward { get; init; }
        public DateTime EntryTimestamp { get; init; }
    }

    /// <summary>
    /// Running smoothed speed for one consist, speed step, direction and grade bucket;
    /// UpdateEwmaProfile mutates it only while holding a lock on the instance.
    /// </summary>
    private sealed class EwmaAccumulator
    {
        public int SpeedStep { get; init; }
        public bool IsForward { get; init; }
        public string GradeBucket { get; init; } = "Level";
        public decimal EwmaSpeedFps { get; set; }
        public int MeasurementCount { get; set; }
        public DateTime LastMeasurementUtc { get; set; }
        public decimal CorrectionFactor { get; set; } = 1.0m;
    }

    #endregion

    #region IDynamicCalibrationService — Zone Discovery

    /// <summary>
    /// Pairs each block with the next one in the order GetAllBlockOccupancy returns them, so blocks
    /// A, B, C give zones A-&gt;B and B-&gt;C. Every zone gets a fixed 12 ft distance. Zero or one
    /// block yields an empty list.
    /// </summary>
    public IReadOnlyList<MeasurementZone> DiscoverMeasurementZones(Guid layoutId)
    {
        var blocks = _blockOccupancyService.GetAllBlockOccupancy(layoutId);
        var zones = new List<MeasurementZone>();

        // Build zones between adjacent path blocks
        for (int i = 0; i < blocks.Count - 1; i++)
        {
            var zone = new MeasurementZone
            {
                ZoneId = $"{blocks[i].BlockId}->{blocks[i + 1].BlockId}",
                EntryBlockId = blocks[i].BlockId,
                ExitBlockId = blocks[i + 1].BlockId,
                DistanceFeet = 12.0m,
                IsReversible = true,
                QualityScore = 0.5m
            };

            if (zone.DistanceFeet >= MinZoneDistanceFeet)
            {
                zones.Add(zone);
            }
        }

        // Replaces, rather than merges with, any zone list stored earlier for this layout.
        _zones[layoutId] = zones;
        return zones;
    }

    /// <summary>
    /// Returns the list from the most recent discovery, or an empty list if discovery has not run
    /// for this layout.
    /// </summary>
    public IReadOnlyList<MeasurementZone> GetActiveMeasurementZones(Guid layoutId)
    {
        return _zones.TryGetValue(layoutId, out var zones) ? zones : Array.Empty<MeasurementZone>();
    }

    #endregion

    #region IDynamicCalibrationService — Consist Tracking

    /// <summary>
    /// Overwrites any earlier fingerprint for the train, so later measurements are keyed by the new
    /// hash; profiles built under an old hash stay stored under that hash.
    /// </summary>
    public void NotifyConsistChanged(Guid layoutId, Guid trainId, ConsistFingerprint fingerprint)
    {
        var consists = _consists.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, ConsistFingerprint>());
        consists[trainId] = fingerprint;

        // Slicing the first 12 characters requires the hash to be at least 12 characters long; a
        // shorter hash throws here.
        _logger.LogDebug("Consist changed for train {TrainId} on layout {LayoutId}: {Hash}",
            trainId, layoutId, fingerprint.Hash[..12]);
    }

    /// <summary>
    /// Drops the fingerprint and any half-timed block entry so a crossing begun under the old
    /// consist is never completed; profiles and locomotive history are kept.
    /// </summary>
    public void NotifyConsistDissolved(Guid layoutId, Guid trainId)
    {
        if (_consists.TryGetValue(layoutId, out var consists))
        {
            consists.TryRemove(trainId, out _);
        }

        // Clear pending entries for this train
        if (_pendingEntries.TryGetValue(layoutId, out var pending))
        {
            pending.TryRemove(trainId, out _);
        }
    }

    public ConsistFingerprint? GetConsistFingerprint(Guid layoutId, Guid trainId)
    {
        return _consists.TryGetValue(layoutId, out var consists) && consists.TryGetValue(trainId, out var fp)
            ? fp
            : null;
    }

    #endregion

    #region IDynamicCalibrationService — Profiles

    /// <summary>
    /// Builds a snapshot of the consist's profile from accumulators with enough readings. Speeds
    /// are converted to mph with the factor 0.6818. Confidence is the number of qualifying entries
    /// over 20, capped at 1, so 5 entries give 0.25.
    /// </summary>
    public DynamicCalibrationProfile? GetActiveProfile(Guid layoutId, string consistHash)
    {
        if (!_profiles.TryGetValue(layoutId, out var layoutProfiles) || !layoutProfiles.TryGetValue(consistHash, out var entries))
        {
            return null;
        }

        var profileEntries = entries.Values
            .Where(e => e.MeasurementCount >= MinMeasurementsForProfile)
            .Select(e => new DynamicProfileEntry
            {
                SpeedStep = e.SpeedStep,
                IsForward = e.IsForward,
                GradeBucket = e.GradeBucket,
                EwmaSpeedFps = e.EwmaSpeedFps,
                EwmaSpeedMph = e.EwmaSpeedFps * 0.6818m,
                MeasurementCount = e.MeasurementCount,
                SafetyFloorFps = e.EwmaSpeedFps * SafetyFloorMultiplier,
                LastMeasurementUtc = e.LastMeasurementUtc
            })
            .ToList();

        // Returns null, not an empty profile, when no entry has reached the minimum count yet.
        if (profileEntries.Count == 0)
        {
            return null;
        }

        // TotalMeasurements and LastMeasurementUtc are taken over all accumulators, including
        // those still below the minimum count.
        return new DynamicCalibrationProfile
        {
            ConsistHash = consistHash,
            IsActive = true,
            Entries = profileEntries,
            TotalMeasurements = entries.Values.Sum(e => e.MeasurementCount),
            LastMeasurementUtc = entries.Values.Max(e => e.LastMeasurementUtc),
            ConfidenceLevel = Math.Min(1.0m, profileEntries.Count / 20.0m)
        };
    }

    #endregion

    #region IDynamicCalibrationService — Speed & Correction

    /// <summary>
    /// Looks up only the "Level" grade bucket for the train's current consist hash. It returns null
    /// when the train has no fingerprint, the entry is missing or has too few readings, or the
    /// smoothed speed is not positive.
    /// </summary>
    public decimal? GetEffectiveSpeed(Guid layoutId, Guid trainId, int speedStep, bool isForward)
    {
        var consist = GetConsistFingerprint(layoutId, trainId);
        if (consist is null)
        {
            return null;
        }

        // Dynamic speed is used only once the entry holds enough non-anomalous measurements;
        // otherwise the caller is expected to fall back to static calibration.
        var entryKey = MakeEntryKey(speedStep, isForward, "Level");
        if (_profiles.TryGetValue(layoutId, out var layoutProfiles)
            && layoutProfiles.TryGetValue(consist.Hash, out var entries)
            && entries.TryGetValue(entryKey, out var accumulator)
            && accumulator.MeasurementCount >= MinMeasurementsForProfile
            && accumulator.EwmaSpeedFps > 0)
        {
            // Returns mph, converted from the stored fps, e.g. 4 fps gives 2.7272.
            return accumulator.EwmaSpeedFps * 0.6818m;
        }

        return null;
    }

    /// <summary>
    /// Squares the mph value from GetEffectiveSpeed and divides by four, e.g. 2.7272 gives about
    /// 1.859; null propagates when there is no dynamic speed.
    /// </summary>
    public decimal? GetEffectiveStoppingDistance(Guid layoutId, Guid trainId, int currentSpeedStep, bool isForward)
    {
        var effectiveSpeed = GetEffectiveSpeed(layoutId, trainId, currentSpeedStep, isForward);
        if (effectiveSpeed is null)
        {
            return null;
        }

        // d = v² / 4.0
        var v = effectiveSpeed.Value;
        return (v * v) / 4.0m;
    }

    /// <summary>
    /// Falls back to the neutral 1.0 whenever the accumulator is absent, has too few readings, or
    /// holds a non-positive smoothed speed.
    /// </summary>
    public decimal GetCorrectionFactor(Guid layoutId, string consistHash, int speedStep, bool isForward, string gradeBucket = "Level")
    {
        var entryKey = MakeEntryKey(speedStep, isForward, gradeBucket);

        if (_profiles.TryGetValue(layoutId, out var layoutProfiles) &&
            layoutProfiles.TryGetValue(consistHash, out var entries) &&
            entries.TryGetValue(entryKey, out var accumulator) &&
            accumulator.MeasurementCount >= MinMeasurementsForProfile)
        {
            // If EWMA is non-positive due to anomalous measurements, return neutral factor
            if (accumulator.EwmaSpeedFps <= 0)
            {
                return 1.0m;
            }
            return accumulator.CorrectionFactor;
        }

        return 1.0m; // Insufficient data — neutral
    }

    #endregion

    #region IDynamicCalibrationService — Health & History

    /// <summary>
    /// Summarises a locomotive's retained history, which holds at most the capped number of
    /// entries. The anomaly rate maps to a status: above 0.20 is Degraded, above 0.10 is Warning,
    /// any anomaly at all is Good, and none is Excellent. For example, 4 anomalies in 30 readings
    /// give 0.133 and Warning.
    /// </summary>
    public LocomotiveHealthTrend GetLocomotiveHealthTrend(Guid layoutId, Guid locomotiveId)
    {
        if (!_locoMeasurements.TryGetValue(layoutId, out var layoutMeasurements) ||
            !layoutMeasurements.TryGetValue(locomotiveId, out var history) ||
            history.Count == 0)
        {
            // A locomotive that never received a fanned-out measurement gets a "NoData" result
            // with default counts.
            return new LocomotiveHealthTrend
            {
                LocomotiveId = locomotiveId,
                HealthStatus = "NoData"
            };
        }

        var totalMeasurements = history.Count;
        var anomalies = history.Count(m => m.IsAnomaly);
        var anomalyRate = totalMeasurements > 0 ? (decimal)anomalies / totalMeasurements : 0m;

        // Trend points are the 50 newest readings, newest first; deviation from static calibration
        // is reported as 0 for every point.
        var trendPoints = history
            .OrderByDescending(m => m.CreatedAt)
            .Take(50)
            .Select(m => new HealthTrendPoint
            {
                TimestampUtc = m.CreatedAt,
                DeviationFromStaticPercent = 0m,
                SpeedStep = m.SpeedStep,
                IsForward = m.IsForward,
                ConsistHash = m.ConsistHash,
                IsAnomaly = m.IsAnomaly
            })
            .ToList();

        var healthStatus = anomalyRate switch
        {
            var r when r > 0.20m => "Degraded",
            var r when r > 0.10m => "Warning",
            var r when r > 0m => "Good",
            _ => "Excellent"
        };

        return new LocomotiveHealthTrend
        {
            LocomotiveId = locomotiveId,
            TotalMeasurements = totalMeasurements,
            AnomalyCount = anomalies,
            AnomalyRate = anomalyRate,
            HealthStatus = healthStatus,
            TrendPoints = trendPoints,
            ConsistHashes = history.Select(m => m.ConsistHash).Distinct().ToList(),
            LastMeasurementUtc = history.Max(m => m.CreatedAt)
        };
    }

    /// <summary>
    /// Returns up to maxCount readings, newest first, or an empty list for an unknown layout or
    /// locomotive.
    /// </summary>
    public IReadOnlyList<DynamicCalibrationMeasurement> GetLocomotiveMeasurements(Guid layoutId, Guid locomotiveId, int maxCount = 50)
    {
        if (_locoMeasurements.TryGetValue(layoutId, out var layoutMeasurements) &&
            layoutMeasurements.TryGetValue(locomotiveId, out var history))
        {
            return history.OrderByDescending(m => m.CreatedAt).Take(maxCount).ToList();
        }

        return Array.Empty<DynamicCalibrationMeasurement>();
    }

    /// <summary>
    /// Returns a copy holding only alerts not yet acknowledged.
    /// </summary>
    public IReadOnlyList<CalibrationAlert> GetActiveAlerts(Guid layoutId)
    {
        if (!_alerts.TryGetValue(layoutId, out var alerts))
        {
            return Array.Empty<CalibrationAlert>();
        }

        return alerts.Where(a => !a.IsAcknowledged).ToList();
    }

    #endregion

    #region IDynamicCalibrationService — Tick Processing

    /// <summary>
    /// Discards pending block entries more than 30 s older than the current UTC clock. A train that
    /// takes longer than that to cross a block loses that measurement if a tick runs meanwhile. The
    /// comparison assumes transition timestamps are UTC wall-clock times.
    /// </summary>
    public void ProcessTick(Guid layoutId, TimeSpan simulatedElapsed)
    {
        // Cleanup stale pending entries (trains no longer being tracked)
        if (_pendingEntries.TryGetValue(layoutId, out var pending))
        {
            var cutoff = DateTime.UtcNow.AddSeconds(-30);
            foreach (var staleId in pending.Where(kvp => kvp.Value.EntryTimestamp < cutoff).Select(kvp => kvp.Key).ToList())
            {
                pending.TryRemove(staleId, out _);
            }
        }
    }

    #endregion

    #region IBlockTransitionObserver — Event Handling

    /// <summary>
    /// TryRemove always consumes the train's pending entry, even when it cannot be used. That
    /// happens if the entry was for a different block or the train is now at step 0, so a stale
    /// entry never pairs with a later block. Example: entering B at t=0 and moving B-&gt;C at
    /// t=3000 ms gives 12 ft / 3 s = 4 fps.
    /// </summary>
    public void OnBlockTransition(Guid layoutId, Guid trainId, string previousBlockId, string newBlockId, int speedStep, bool isForward, DateTime timestampUtc)
    {
        var entries = _pendingEntries.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, BlockEntryRecord>());

        // Check if train had a pending entry in the previous block (indicating zone completion)
        if (entries.TryRemove(trainId, out var entry) && entry.BlockId == previousBlockId && speedStep > 0)
        {
            var elapsedMs = (decimal)(timestampUtc - entry.EntryTimestamp).TotalMilliseconds;
            // Zero or negative elapsed time, as with equal or out-of-order timestamps, produces no
            // measurement.
            if (elapsedMs > 0)
            {
                // The measurement is recorded with the speed step current at exit, not the step
                // stored at entry.
                RecordMeasurement(layoutId, trainId, entry, newBlockId, speedStep, isForward, timestampUtc, elapsedMs);
            }
        }

        // Register new entry for the current block (if moving and speed > 0)
        if (speedStep > 0)
        {
            // A new entry is started only while moving, so a transition at step 0 leaves the train
            // with no pending entry.
            entries[trainId] = new BlockEntryRecord
            {
                TrainId = trainId,
                BlockId = newBlockId,
                SpeedStep = speedStep,
                IsForward = isForward,
                EntryTimestamp = timestampUtc
            };
        }
    }

    /// <summary>
    /// Clears the pending entry so the time spent stopped is never counted as part of a block
    /// crossing.
    /// </summary>
    public void OnTrainStopped(Guid layoutId, Guid trainId, string blockId, float positionInBlock, int lastSpeedStep, bool isForward, DateTime timestampUtc)
    {
        if (_pendingEntries.TryGetValue(layoutId, out var entries))
        {
            entries.TryRemove(trainId, out _);
        }
    }

    #endregion

    #region Measurement Recording & Diagnostics

    /// <summary>
    /// Creates one measurement record and, in order, buffers it, updates the EWMA if it is
    /// plausible, appends it to every locomotive in the consist, and raises an alert if it is
    /// anomalous. It returns early, recording nothing, when the train has no fingerprint.
    /// </summary>
    private void RecordMeasurement(
        Guid layoutId,
        Guid trainId,
        BlockEntryRecord entry,
        string exitBlockId,
        int speedStep,
        bool isForward,
        DateTime exitTimestamp,
        decimal transitTimeMs)
    {
        // Get consist fingerprint and build profile keyed by consist
        var consist = GetConsistFingerprint(layoutId, trainId);
        if (consist is null)
        {
            return; // No consist data available — cannot build profile
        }

        // Every crossing is timed over this fixed distance, independent of the zones built by
        // DiscoverMeasurementZones.
        var zoneDistanceFeet = 12.0m; // Default zone distance; zones are aligned with blocks
        var transitTimeSeconds = transitTimeMs / 1000m;
        var measuredSpeedFps = transitTimeSeconds > 0 ? zoneDistanceFeet / transitTimeSeconds : 0m;
        var measuredSpeedMph = measuredSpeedFps * 0.6818m;

        // Sanity check — reject absolute outliers before EWMA update
        var isAnomaly = measuredSpeedFps <= 0 || measuredSpeedFps > 50m;
        string? anomalyReason = null;
        if (isAnomaly)
        {
            anomalyReason = measuredSpeedFps <= 0
                ? "Zero or negative speed"
                : "Speed exceeds maximum threshold";
        }

        // Create measurement record
        var measurement = new DynamicCalibrationMeasurement
        {
            Id = Guid.NewGuid(),
            LayoutId = layoutId,
            TrainId = trainId,
            ConsistHash = consist.Hash,
            LeadLocomotiveId = consist.LeadLocomotiveId,
            EntryBlockId = entry.BlockId,
            ExitBlockId = exitBlockId,
            ZoneDistanceFeet = zoneDistanceFeet,
            SpeedStep = speedStep,
            IsForward = isForward,
            GradeBucket = "Level",
            EntryTimestampUtc = entry.EntryTimestamp,
            ExitTimestampUtc = exitTimestamp,
            TransitTimeMs = transitTimeMs,
            MeasuredSpeedFps = measuredSpeedFps,
            MeasuredSpeedMph = measuredSpeedMph,
            IsAnomaly = isAnomaly,
            AnomalyReason = anomalyReason,
            CreatedAt = DateTime.UtcNow
        };

        // Every measurement is queued here, anomalous or not.
        _measurementBuffer.Enqueue(measurement);

        // Store in EWMA profile keyed by consist fingerprint (only if not an anomaly)
        if (!isAnomaly)
        {
            // Anomalous readings are kept in history and alerts but never move the smoothed
            // profile.
            UpdateEwmaProfile(layoutId, consist.Hash, speedStep, isForward, "Level", measuredSpeedFps);
        }

        // Store in locomotive history for health trends — FAN OUT to ALL active locomotives
        var layoutMeasurements = _locoMeasurements.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, List<DynamicCalibrationMeasurement>>());
        // The same measurement instance is added to every locomotive's list, so all of them share
        // one object.
        foreach (var locoId in consist.AllLocomotiveIds)
        {
            var locoList = layoutMeasurements.GetOrAdd(locoId, _ => new List<DynamicCalibrationMeasurement>());
            // The list is a plain List shared across calls, so adds and trims happen under a lock
            // on the list.
            lock (locoList)
            {
                locoList.Add(measurement);
                if (locoList.Count > MaxMeasurementsPerLocomotiveHistory)
                {
                    // Removing index 0 drops the oldest entry, keeping the list at the cap.
                    locoList.RemoveAt(0);
                }
            }
        }

        // Emit anomaly alert if needed
        if (isAnomaly)
        {
            // Each anomalous reading appends one alert to the layout's list; alerts are only
            // filtered by acknowledgement, never removed here.
            var alerts = _alerts.GetOrAdd(layoutId, _ => new List<CalibrationAlert>());
            lock (alerts)
            {
                alerts.Add(new CalibrationAlert
                {
                    Id = Guid.NewGuid(),
                    AlertType = "Anomaly",
                    Severity = "Warning",
                    Message = $"Anomalous speed measurement for consist {consist.Hash[..12]}: {anomalyReason}",
                    ConsistHash = consist.Hash,
                    LocomotiveId = consist.LeadLocomotiveId,
                    CreatedAtUtc = DateTime.UtcNow
                });
            }
        }

        _logger.LogDebug("Dynamic calibration: train {TrainId} zone {Entry}->{Exit}, step {Step}, {Speed:F2} fps ({Mph:F1} mph) {Anomaly}",
            trainId, entry.BlockId, exitBlockId, speedStep, measuredSpeedFps, measuredSpeedMph, isAnomaly ? "[ANOMALY]" : "");
    }

    /// <summary>
    /// Blends a new reading as 0.3 × reading + 0.7 × previous value, e.g. previous 4.0 fps and
    /// reading 5.0 fps give 4.3 fps. The first reading for a key is taken as is.
    /// </summary>
    private void UpdateEwmaProfile(
        Guid layoutId,
        string consistHash,
        int speedStep,
        bool isForward,
        string gradeBucket,
        decimal measuredSpeedFps)
    {
        var consistProfiles = _profiles.GetOrAdd(layoutId, _ => new ConcurrentDictionary<string, ConcurrentDictionary<string, EwmaAccumulator>>());
        var profileEntries = consistProfiles.GetOrAdd(consistHash, _ => new ConcurrentDictionary<string, EwmaAccumulator>());

        var entryKey = MakeEntryKey(speedStep, isForward, gradeBucket);
        // The factory seed and the count-zero branch below both set the first value, so the result
        // is the same whichever thread created the accumulator.
        var accumulator = profileEntries.GetOrAdd(entryKey, _ => new EwmaAccumulator
        {
            SpeedStep = speedStep,
            IsForward = isForward,
            GradeBucket = gradeBucket,
            EwmaSpeedFps = measuredSpeedFps // Seed with first measurement
        });

        lock (accumulator)
        {
            if (accumulator.MeasurementCount == 0)
            {
                accumulator.EwmaSpeedFps = measuredSpeedFps;
            }
            else
            {
                accumulator.EwmaSpeedFps = EwmaAlpha * measuredSpeedFps + (1m - EwmaAlpha) * accumulator.EwmaSpeedFps;
            }

            accumulator.MeasurementCount++;
            accumulator.LastMeasurementUtc = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Builds keys such as "20:F:Level"; writers and readers must use the same grade bucket string
    /// to hit the same accumulator.
    /// </summary>
    private static string MakeEntryKey(int speedStep, bool isForward, string gradeBucket)
        => $"{speedStep}:{(isForward ? "F" : "R")}:{gradeBucket}";

    #endregion
}
