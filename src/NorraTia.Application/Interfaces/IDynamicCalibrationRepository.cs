using NorraTia.Application.Services;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Persistence for dynamic braking calibration.
///
/// The service keeps an in-memory profile cache for hot-path speed lookups
/// (design decision: live measurements require rapid lookup),
/// but every measurement, attribution, profile entry, and prediction record
/// flows through durable storage so cold-start seeds and the historical
/// record persist across process restarts.
///
/// All operations are organization-scoped — multi-tenant from the day it
/// was built.
/// </summary>
public interface IDynamicCalibrationRepository
{
    // -------------------------------------------------------------------------
    // MEASUREMENT PERSISTENCE
    // -------------------------------------------------------------------------

    /// <summary>
    /// Persist a flushed batch of measurements (and the per-loco impact
    /// records attributed to them). Caller is responsible for already having
    /// computed status, capability verdict, and per-loco attribution —
    /// this method is purely a durable write.
    /// </summary>
    Task PersistMeasurementsAsync(
        Guid organizationId,
        IReadOnlyList<DynamicCalibrationMeasurement> measurements,
        IReadOnlyDictionary<Guid, IReadOnlyList<LocoAttributionRecord>> attributions,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Recent measurements for a locomotive's wear-trend & health-trend
    /// computation. Ordered NEWEST-FIRST.
    /// </summary>
    Task<IReadOnlyList<DynamicCalibrationMeasurement>> GetLocomotiveMeasurementsAsync(
        Guid layoutId,
        Guid locomotiveId,
        int maxCount = 50,
        CancellationToken cancellationToken = default);

    // -------------------------------------------------------------------------
    // PROFILE PERSISTENCE
    // -------------------------------------------------------------------------

    /// <summary>
    /// Write a profile entry. Per-entry upsert — caller passes the complete
    /// entry; the repository decides whether to insert or update based on
    /// (LayoutId, ConsistHash, SpeedStep, IsForward) uniqueness.
    /// </summary>
    Task UpsertProfileEntryAsync(
        Guid organizationId,
        Guid layoutId,
        string consistHash,
        string consistDescription,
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

    /// <summary>
    /// Load all profile entries for a layout (used at startup to populate the
    /// in-memory cache and at-MSTS-load to seed cold-start defaults).
    /// </summary>
    Task<IReadOnlyList<DynamicProfileEntry>> LoadProfileEntriesAsync(
        Guid layoutId,
        string consistHash,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Archive a profile (e.g., when consist composition changes) — sets
    /// LastModifiedAt and pushes a retention policy so old profiles age out.
    /// </summary>
    Task ArchiveProfileAsync(
        Guid layoutId,
        string consistHash,
        CancellationToken cancellationToken = default);

    // -------------------------------------------------------------------------
    // LOCOMOTIVE-SCOPED QUERIES
    // -------------------------------------------------------------------------

    /// <summary>
    /// Compute aggregate health/wear metrics for a locomotive from its
    /// attribution history. Pre-aggregated here rather than in the service
    /// because the SQL query is more efficient than LINQ-to-Entities
    /// projection of the full attribution table.
    /// </summary>
    Task<LocomotiveHealthTrend> GetLocomotiveHealthTrendAsync(
        Guid layoutId,
        Guid locomotiveId,
        CancellationToken cancellationToken = default);
}
