using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Topology;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Derived-on-READ graph provider. Builds the layout's track graph from its switchboard panels
/// and cells through <see cref="IGraphDerivationService"/> and caches the resulting snapshot per
/// layout.
/// <para>
/// Freshness key: the layout's GraphVersion, the number of cells on the layout's panels and the
/// latest <c>UpdatedAt ?? CreatedAt</c> of those cells.
/// </para>
/// <para>
/// Resolution flow per call (GetSnapshotAsync):
///   a. lookup the derived cache (per layout), compare freshness key vs the live layout snapshot;
///   b. fresh → return; stale → single-flight lock → re-resolve inside the lock
///      (double-checked) → derive on miss only.
/// Each trip uses a dedicated short-lived DI scope (this is a singleton). Any exception logs at
/// Warning and the call returns <c>null</c> — the provider must never break a consumer.
/// </para>
/// </summary>
public sealed class DerivedGraphProvider : IDerivedGraphProvider
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IGraphCacheService _graphCache;
    private readonly ILogger<DerivedGraphProvider> _logger;

    private readonly ConcurrentDictionary<Guid, CacheEntry> _entries = new();
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _locks = new();

    public DerivedGraphProvider(
        IServiceScopeFactory scopeFactory,
        IGraphCacheService graphCache,
        ILogger<DerivedGraphProvider> logger)
    {
        _scopeFactory = scopeFactory;
        _graphCache = graphCache;
        _logger = logger;
    }

    public async Task<TrackGraph?> GetCurrentAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // Same single-flight resolve path; only the graph of the snapshot is returned.
        var snapshot = await GetSnapshotAsync(layoutId, cancellationToken);
        return snapshot?.Graph;
    }

    public async Task<DerivedGraphSnapshot?> GetSnapshotAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        try
        {
            var first = await ResolveAsync(layoutId, deriveIfStale: false, cancellationToken);
            if (!first.NeedsDerive)
            {
                return first.Snapshot;
            }

            // Edit/stale path: serialize concurrent misses for this layout, then re-resolve
            // inside the lock.
            var gate = _locks.GetOrAdd(layoutId, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(cancellationToken);
            try
            {
                // Re-resolving after the wait lets callers that queued behind a rebuild pick up
                // its fresh entry instead of deriving again.
                var second = await ResolveAsync(layoutId, deriveIfStale: true, cancellationToken);
                return second.Snapshot;
            }
            finally
            {
                gate.Release();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Derived-graph provider failed for layout {LayoutId}; returning null (fail-soft)", layoutId);
            return null;
        }
    }

    private async Task<ResolveOutcome> ResolveAsync(
        Guid layoutId,
        bool deriveIfStale,
        CancellationToken cancellationToken)
    {
        // A new scope per resolve keeps the scoped DbContext short-lived, since this provider is a
        // singleton.
        using var scope = _scopeFactory.CreateScope();
        var dbContext = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();

        // Layout snapshot: query filters bypassed, soft-deleted layouts excluded explicitly.
        var layoutSnapshot = await dbContext.Layouts
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(l => l.Id == layoutId && l.DeletedAt == null, cancellationToken);

        // GraphVersion 0 is treated like a missing layout: there is no graph to serve.
        if (layoutSnapshot is null || layoutSnapshot.GraphVersion == 0L)
        {
            // Inside the lock the stale entry and the shared cache copy are removed before
            // returning null.
            if (deriveIfStale)
            {
                Evict(layoutId);
                return new ResolveOutcome(null, false);
            }

            // A cached entry for a missing or unversioned layout means eviction is due, so the
            // locked path is requested only to remove it; with nothing cached, null is returned
            // without taking the lock.
            return _entries.ContainsKey(layoutId)
                ? new ResolveOutcome(null, NeedsDerive: true)
                : new ResolveOutcome(null, false);
        }

        var organizationId = layoutSnapshot.OrganizationId;

        // Freshness key: cells of the layout's panels (query filters bypassed) — their count
        // and the latest UpdatedAt/CreatedAt among them.
        var panelIds = await dbContext.SwitchboardPanels
            .IgnoreQueryFilters()
            .Where(p => p.LayoutId == layoutId && p.OrganizationId == organizationId)
            .Select(p => p.Id)
            .ToListAsync(cancellationToken);

        var cells = await dbContext.SwitchboardCells
            .IgnoreQueryFilters()
            .Where(c => panelIds.Contains(c.PanelId) && c.OrganizationId == organizationId)
            .Select(c => c.UpdatedAt ?? c.CreatedAt)
            .ToListAsync(cancellationToken);

        var cellCount = cells.Count;
        // Null when the layout has no cells; a cached entry with null and count 0 still matches an
        // empty layout.
        var gridTouchedUtc = cells.Count > 0 ? (DateTime?)cells.Max() : null;

        // Reuse needs all three parts of the freshness key to match; a cell edit that changes
        // neither the count nor the max timestamp (e.g. a delete offset by an insert with an older
        // timestamp) is not detected.
        if (_entries.TryGetValue(layoutId, out var cached)
            && cached.GraphVersion == layoutSnapshot.GraphVersion
            && cached.CellCount == cellCount
            && cached.GridTouchedUtc == gridTouchedUtc)
        {
            return new ResolveOutcome(cached.Snapshot, NeedsDerive: false);
        }

        // The unlocked first pass never derives; it only reports a miss so the caller can
        // serialize the work.
        if (!deriveIfStale)
        {
            return new ResolveOutcome(null, NeedsDerive: true);
        }

        var derivation = scope.ServiceProvider.GetRequiredService<IGraphDerivationService>();

        // Resolver path: only panels and cells that are not soft-deleted feed the derivation.
        var panels = await dbContext.SwitchboardPanels
            .IgnoreQueryFilters()
            .Where(p => p.LayoutId == layoutId
                && p.OrganizationId == organizationId
                && p.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var liveIds = panels.Select(p => p.Id).ToList();
        var derivedCells = await dbContext.SwitchboardCells
            .IgnoreQueryFilters()
            .Where(c => liveIds.Contains(c.PanelId) && c.OrganizationId == organizationId && c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var result = derivation.DeriveGraph(panels, derivedCells, layoutId, organizationId);
        var snapshot = BuildSnapshot(layoutId, result);

        // The key recorded is the one read before derivation, so an edit landing during derivation
        // leaves the entry stale and triggers another rebuild on the next call.
        var candidate = new CacheEntry(layoutSnapshot.GraphVersion, cellCount, gridTouchedUtc, snapshot);
        // When two derivations race, the higher GraphVersion wins; on equal versions the later
        // candidate replaces the existing entry.
        var stored = _entries.AddOrUpdate(
            layoutId,
            candidate,
            (_, existing) => existing.GraphVersion > candidate.GraphVersion ? existing : candidate);

        // Only the entry that actually landed in the dictionary is pushed to the shared graph
        // cache, so a losing older derivation never overwrites it.
        if (ReferenceEquals(stored, candidate))
        {
            _graphCache.StoreSnapshot(layoutId, organizationId, candidate.Snapshot);
        }

        // `stored` may be a newer-versioned entry inserted by a concurrent caller during the
        // derivation work above; serve it so this call never returns a map older than its
        // own observed version token.
        return new ResolveOutcome(stored.Snapshot, false);
    }

    private void Evict(Guid layoutId)
    {
        _entries.TryRemove(layoutId, out _);
        _graphCache.Remove(layoutId);
    }

    /// <summary>
    /// Pure constructor over the derivation result: drops decommissioned nodes and edges, and
    /// edges whose endpoints were dropped, then builds the graph from DTOs. Never persists.
    /// </summary>
    private static DerivedGraphSnapshot BuildSnapshot(Guid layoutId, GraphDerivationResult result)
    {
        var nodes = result.Nodes
            .Where(n => n.OperationalStatus != OperationalStatus.Decommissioned)
            .ToList();

        var liveNodeIds = nodes.Select(n => n.Id).ToHashSet();

        // An edge survives only if it is itself live and both endpoints survived node filtering,
        // so the builder never sees dangling references.
        var edges = result.Edges
            .Where(e => e.OperationalStatus != OperationalStatus.Decommissioned
                && liveNodeIds.Contains(e.SourceNodeId)
                && liveNodeIds.Contains(e.TargetNodeId))
            .ToList();

        var nodeDtos = nodes.Select(n => new NodeDto
        {
            Id = n.Id,
            Name = n.Name,
            NodeType = n.NodeType,
            GridX = n.GridX,
            GridY = n.GridY,
            WorldX = n.WorldX,
            WorldY = n.WorldY,
            WorldZ = n.WorldZ,
            MaxSpeedMph = n.MaxSpeedMph,
            IsNetworkGateway = n.IsNetworkGateway,
            IsModuleBoundary = n.IsModuleBoundary,
            ConfigJson = n.ConfigJson,
            PortsJson = n.PortsJson,
            InternalRoutesJson = n.InternalRoutesJson,
        }).ToList();

        var edgeDtos = edges.Select(e => new EdgeDto
        {
            Id = e.Id,
            SourceNodeId = e.SourceNodeId,
            TargetNodeId = e.TargetNodeId,
            TrackClass = e.TrackClass,
            LengthMm = e.LengthMm,
            MaxSpeedMph = e.MaxSpeedMph,
            IsBidirectional = e.IsBidirectional,
            ConfigJson = e.ConfigJson,
            SourcePortName = e.SourcePortName,
            TargetPortName = e.TargetPortName,
            TransportMode = e.TransportMode,
        }).ToList();

        var graph = TrackGraphBuilder.Build(layoutId, nodeDtos, edgeDtos);

        // The snapshot keeps the filtered domain nodes and edges alongside the built graph, while
        // the cell-to-node map is passed through unfiltered and may name dropped nodes.
        return new DerivedGraphSnapshot(graph, nodes, edges, result.CellToNodeMap);
    }

    private sealed record CacheEntry(
        long GraphVersion,
        int CellCount,
        DateTime? GridTouchedUtc,
        DerivedGraphSnapshot Snapshot);

    private readonly record struct ResolveOutcome(DerivedGraphSnapshot? Snapshot, bool NeedsDerive);
}
