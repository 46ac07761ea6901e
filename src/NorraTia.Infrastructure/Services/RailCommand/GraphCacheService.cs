/*
 * Keeps one track graph per layout in a thread-safe in-memory map, tagged with its owning
 * organization. Store and StoreSnapshot both overwrite the layout's entry, so Store drops any
 * snapshot cached earlier. Get and GetSnapshot return null unless the caller's organization is
 * non-empty and matches, while GetEngineInternal skips that check.
 */
using System.Collections.Concurrent;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Topology;

namespace NorraTia.Infrastructure.Services.RailCommand;

public sealed class GraphCacheService : IGraphCacheService
{
    // Keyed by Layout.Id; value = OrganizationId + TrackGraph + optional snapshot.
    private readonly ConcurrentDictionary<Guid, Entry> _cache = new();

    // Tenant identity is the caller's filtered Layout.OrganizationId.
    private sealed record Entry(
        Guid OrganizationId,
        TrackGraph Graph,
        DerivedGraphSnapshot? Snapshot = null);

    public void Store(Guid layoutId, Guid organizationId, TrackGraph graph)
    {
        _cache[layoutId] = new Entry(organizationId, graph);
    }

    public void StoreSnapshot(Guid layoutId, Guid organizationId, DerivedGraphSnapshot snapshot)
    {
        _cache[layoutId] = new Entry(organizationId, snapshot.Graph, snapshot);
    }

    public TrackGraph? Get(Guid layoutId, Guid expectedOrganizationId)
    {
        if (expectedOrganizationId == Guid.Empty)
        {
            return null;
        }

        // An entry owned by another organization reads as a miss, the same as an absent layout.
        return _cache.TryGetValue(layoutId, out var entry) && entry.OrganizationId == expectedOrganizationId
            ? entry.Graph
            : null;
    }

    public DerivedGraphSnapshot? GetSnapshot(Guid layoutId, Guid expectedOrganizationId)
    {
        if (expectedOrganizationId == Guid.Empty)
        {
            return null;
        }

        // Also null when the entry came from Store, which keeps no snapshot.
        return _cache.TryGetValue(layoutId, out var entry) && entry.OrganizationId == expectedOrganizationId
            ? entry.Snapshot
            : null;
    }

    public TrackGraph? GetEngineInternal(Guid layoutId)
    {
        return _cache.TryGetValue(layoutId, out var entry) ? entry.Graph : null;
    }

    /// <summary>
    /// Removing an absent layout does nothing.
    /// </summary>
    public void Remove(Guid layoutId) => _cache.TryRemove(layoutId, out _);
}
