namespace NorraTia.Application.Interfaces;

/// <summary>
/// In-memory cache of virtual addresses (card/tag UIDs) for live trains in the
/// current simulation session. Populated at boot from active
/// <c>RailcarRfidAssociation</c> rows; refreshed on demand when a tag changes.
///
/// Decode (tag UID -> train) is an ephemeral lookup that resets when the app
/// restarts. There is no public mechanism to set or change an identifier — the
/// cache is driven solely by the on-disk record.
/// </summary>
public interface IVirtualAddressCache
{
    /// <summary>
    /// Resolves a uid to a live train. <paramref name="trainId"/> is the live
    /// <c>Train.Id</c>. Callers should look up Train on their side. Returns an
    /// empty binding (Address = null) when the tag is unbound or its train is no
    /// longer present.
    /// </summary>
    Task<VirtualAddressBinding> ResolveAsync(Guid trainId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Rebuilds the cache from active <c>RailcarRfidAssociation</c> rows (railcars
    /// -> engines -> consists). Synchronous (non-async) callers should use the
    /// <c>IServiceScopeFactory</c> pattern itself. Returns the number of entries
    /// loaded. Idempotent.
    /// </summary>
    Task<int> RefreshAsync(CancellationToken cancellationToken = default);
}
