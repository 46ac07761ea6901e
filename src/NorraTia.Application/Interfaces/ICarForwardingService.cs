namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing the car forwarding lifecycle in layout operations.
/// Handles waybill assignment, car lifecycle, staging, spotting, and free time charges.
/// </summary>
public interface ICarForwardingService
{
    /// <summary>
    /// Get all car cards on a layout (active, not released).
    /// </summary>
    Task<List<Domain.Entities.CarCard>> GetActiveCarCardsAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get car cards at a specific industry.
    /// </summary>
    Task<List<Domain.Entities.CarCard>> GetCarCardsAtIndustryAsync(Guid industryId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get cars ready for pickup (staged or loaded cars with waybills).
    /// </summary>
    Task<List<CarCardWithWaybill>> GetCarsReadyForPickupAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get cars needing delivery (loaded/staged cars with waybills).
    /// </summary>
    Task<List<CarCardWithWaybill>> GetCarsToSpotAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Assign a waybill to a car card.
    /// </summary>
    Task<CarForwardingResult> AssignWaybillToCarAsync(
        Guid carCardId,
        Guid waybillId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Advance the car to the next waybill cycle (render Released, get new waybill).
    /// </summary>
    Task<CarForwardingResult> AdvanceWaybillCycleAsync(Guid carCardId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Mark a car as spotted at its industry (start session).
    /// </summary>
    Task<CarForwardingResult> SpotCarAtIndustryAsync(
        Guid carCardId,
        Guid industryId,
        string? trackDesignation = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pull (end session) a car from an industry.
    /// </summary>
    Task<CarForwardingResult> PullCarFromIndustryAsync(Guid carCardId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Mark a car as bad order (not available for service).
    /// </summary>
    Task<CarForwardingResult> MarkCarBadOrderAsync(Guid carCardId, string reason, CancellationToken cancellationToken = default);

    /// <summary>
    /// Clear a car's bad order status.
    /// </summary>
    Task<CarForwardingResult> ClearBadOrderAsync(Guid carCardId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Process daily free time charges for all cars on a layout.
    /// </summary>
    Task<PerDiemResult> ProcessPerDiemChargesAsync(Guid layoutId, DateTime asOfDate, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get foreign cars (not owned by railroads in this organization).
    /// </summary>
    Task<List<ForeignCarStatus>> GetForeignCarsAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Complete waybill cycle and prepare for next assignment.
    /// </summary>
    Task<CarForwardingResult> CompleteWaybillCycleAsync(
        Guid carCardId,
        Guid? newWaybillId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get comprehensive car card statistics for a layout.
    /// </summary>
    Task<CarForwardingStats> GetLayoutStatsAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Build a train's physical MER switchlist from its consist and each car's current waybill.
    /// Feeds the LAYOUT surface (next-stop digicard, car position). Idempotent on consist_hash —
    /// rebuilding the same consist leaves the persisted row untouched. Standalone; safe to call
    /// after every consist edit in the Train Controller.
    /// </summary>
    /// <remarks>
    /// Anchored to the controller port (idempotency, empty-consist guard) but deliberately
    /// lifted free of Ops-Studio types:
    ///   - input is a neutral <c>Dictionary&lt;string, string&gt;</c> consist (AAR-code → car count),
    ///     NOT Ops Studio's engine-tree <c>IOpsTrainCarSource</c>;
    ///   - scheduling status is read from the persisted <see cref="Domain.Entities.TrainConsist"/> row,
    ///     NOT the controller's in-memory <c>_consist_statuses</c> dict;
    ///   - the LOCOMOTIVE prefix is caller-supplied (<c>locoPrefix</c>), NOT the hardcoded "LOCO_".
    /// The empty-consist guard REPLACES a non-empty logical switchlist rather than no-oping on it,
    /// so "clear all cars" still writes an empty, hash-advanced logical envelope (missive_switchlist.md
    /// §"Empty-consist handling"), superseding the controller's discard-on-empty early-return.
    /// </remarks>
    Task<BuildSwitchListResult> BuildSwitchListAsync(
        Guid trainId,
        Guid layoutId,
        Guid opsSessionId,
        CancellationToken cancellationToken = default);
}
