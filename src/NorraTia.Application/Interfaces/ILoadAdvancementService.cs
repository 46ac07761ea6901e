namespace NorraTia.Application.Interfaces;

/// <summary>
/// Moves industry loads forward each day and creates deliveries when thresholds are reached.
/// </summary>
public interface ILoadAdvancementService
{
    /// <summary>
    /// Advance all loads for current day. Create deliveries when loads reach max_loads_before_delivery.
    /// </summary>
    Task<LoadAdvancementResult> AdvanceAllLoadsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Advance loads for a specific era on a specific day.
    /// </summary>
    Task<LoadAdvancementResult> AdvanceLoadsForEraAsync(
        int eraId,
        int currentEpisodeNumber,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get count of active loads for an era.
    /// </summary>
    Task<int> GetActiveLoadCountAsync(int eraId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get count of deliveries for today for an era.
    /// </summary>
    Task<int> GetTodayDeliveryCountAsync(int eraId, CancellationToken cancellationToken = default);
}
