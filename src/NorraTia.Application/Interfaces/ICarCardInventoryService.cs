using NorraTia.Application.Common;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for bidirectional sync between Fleet Rolling Stock Inventory and Session CarCards.
/// </summary>
public interface ICarCardInventoryService
{
    /// <summary>
    /// Create a session CarCard from a rolling stock inventory entry.
    /// </summary>
    Task<Result<CarCard>> CreateCarCardFromInventoryAsync(Guid rollingStockId, Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Bulk create CarCards from multiple rolling stock entries.
    /// </summary>
    Task<Result<BulkCarCardResult>> CreateCarCardsFromInventoryBulkAsync(IEnumerable<Guid> rollingStockIds, Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Link an existing CarCard to a rolling stock entry (for reconcile).
    /// </summary>
    Task<Result<CarCard>> LinkCarCardToInventoryAsync(Guid carCardId, Guid rollingStockId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlink a CarCard from rolling stock inventory (preserves CarCard data).
    /// </summary>
    Task<Result<CarCard>> UnlinkCarCardFromInventoryAsync(Guid carCardId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sync a CarCard from its linked rolling stock inventory entry.
    /// </summary>
    Task<Result<CarCard>> SyncCarCardFromInventoryAsync(Guid carCardId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get rolling stock inventory entries that don't have a CarCard yet.
    /// </summary>
    Task<List<RollingStockSummary>> GetUnassignedRollingStockAsync(Guid layoutId, CarTypeFilter? filter = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get linked CarCard info for status UI (staleness indicators).
    /// </summary>
    Task<List<CarCardInventoryLink>> GetLinkedCarCardsAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Bootstrap a session from inventory selection with optional physical compound expansion.
    /// </summary>
    Task<SessionBootstrapResult> BootstrapSessionFromInventoryAsync(Guid layoutId, SessionBootstrapOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sync all CarCard locations back to Fleet inventory for a session.
    /// </summary>
    Task<SyncResult> SyncLocationsToInventoryAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get count distinction for inventory CarCards in a layout (active sessions vs actual Fleet inventory).
    /// </summary>
    Task<SyncStatusReport> GetSyncStatusAsync(Guid layoutId, CancellationToken cancellationToken = default);
}
