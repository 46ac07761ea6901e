using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.App.Services;
using NorraTia.Application.Common;
using NorraTia.Application.Commands.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Topology;
using NorraTia.Domain.Topology.Algorithms;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Desktop local-mode <see cref="ICtcPanelCatalog"/>. Reads the layout's
/// operations-state snapshot from <c>IOperationsStateProvider</c> and sends a
/// <c>RequestRouteCommand</c> through the local <c>IDispatcher</c>.
/// </summary>
internal sealed class DesktopCtcPanelCatalog : ICtcPanelCatalog
{
    private readonly IDispatcher _dispatcher;
    private readonly IOperationsStateProvider _stateProvider;
    private readonly ITenantService _tenantService;
    private readonly ILiveOperationsStateCache _liveCache;
    private readonly IDerivedGraphProvider _graphProvider;
    private readonly IApplicationDbContext _context;

    public DesktopCtcPanelCatalog(
        IDispatcher dispatcher,
        IOperationsStateProvider stateProvider,
        ITenantService tenantService,
        ILiveOperationsStateCache liveCache,
        IDerivedGraphProvider graphProvider,
        IApplicationDbContext context)
    {
        _dispatcher = dispatcher;
        _stateProvider = stateProvider;
        _tenantService = tenantService;
        _liveCache = liveCache;
        _graphProvider = graphProvider;
        _context = context;
    }

    public async Task<CtcLiveState> GetLiveStateAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An empty tenant id means no organization context; nothing is read and the panel shows
        // why.
        if (organizationId == Guid.Empty)
        {
            return CtcLiveState.Unavailable("No tenant context");
        }

        // The provider may hand back a stale or unavailable snapshot; its source
        // kind is carried through so the panel never shows it as live.
        var snapshot = await _stateProvider.GetSnapshotAsync(layoutId, organizationId, cancellationToken);

        // Any source kind other than LocalSim or PhysicalUnavailable, including ones added later,
        // is treated as PhysicalLive.
        var kind = snapshot.Source switch
        {
            OperationsStateSourceKind.LocalSim => CtcLiveStateKind.LocalSim,
            OperationsStateSourceKind.PhysicalUnavailable => CtcLiveStateKind.PhysicalUnavailable,
            _ => CtcLiveStateKind.PhysicalLive
        };

        // An unavailable snapshot carries no usable state, so its state is never read on this
        // path.
        if (kind == CtcLiveStateKind.PhysicalUnavailable)
        {
            return CtcLiveState.Unavailable(snapshot.Reason);
        }

        var state = snapshot.State;
        // Block states are projected into panel-owned occupancy records, so the panel holds no
        // domain block objects.
        var occupancy = state.BlockStatesByNodeId.ToDictionary(
            kv => kv.Key,
            kv => new CtcBlockOccupancy(kv.Value.IsOccupied, kv.Value.OccupyingTrainName, kv.Value.OccupyingTrainId));

        // Copying the aspect and turnout maps gives the panel its own dictionaries rather than the
        // snapshot's instances.
        return new CtcLiveState(
            kind,
            new Dictionary<Guid, string>(state.SignalAspectsByNodeId),
            new Dictionary<Guid, string>(state.TurnoutPositionsByNodeId),
            occupancy,
            state.StateTimestampUtc,
            snapshot.Reason);
    }

    public async Task<CtcRouteResult> RequestRouteAsync(
        Guid layoutId,
        Guid entrySignalNodeId,
        Guid exitSignalNodeId,
        CancellationToken cancellationToken = default)
    {
        // Resolve the train standing in the approach block so the dispatcher's
        // conflict check can exempt it.
        var requestingTrainId = await ResolveRequestingTrainAsync(
            layoutId, entrySignalNodeId, exitSignalNodeId, cancellationToken);

        // A null RequestingTrainId is sent as is; the dispatcher then applies no exemption.
        var result = await _dispatcher.SendAsync(
            new RequestRouteCommand
            {
                LayoutId = layoutId,
                StartSignalNodeId = entrySignalNodeId,
                EndSignalNodeId = exitSignalNodeId,
                RequestingTrainId = requestingTrainId
            },
            cancellationToken);

        // The route path and locked turnouts are materialized into lists here, so the result
        // doesn't depend on the dispatcher's sequences later.
        return new CtcRouteResult(
            result.Success,
            result.ErrorMessage,
            result.RouteId,
            result.RoutePath.ToList(),
            result.TurnoutsLocked.ToList());
    }

    /// <summary>
    /// Infers the requesting train from the approach block behind the requested
    /// entry signal.
    /// Returns <see langword="null"/> on any failure — harmless: an unresolvable
    /// requestor just means no conflict exemption applies.
    /// </summary>
    private async Task<Guid?> ResolveRequestingTrainAsync(
        Guid layoutId,
        Guid entrySignalNodeId,
        Guid exitSignalNodeId,
        CancellationToken cancellationToken)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
        {
            return null;
        }

        // Query filters are bypassed, so tenant and soft-delete are checked by hand: the layout
        // must belong to this organization and have no DeletedAt.
        var layoutExists = await _context.Layouts
            .IgnoreQueryFilters()
            .AnyAsync(l => l.Id == layoutId && l.OrganizationId == organizationId && l.DeletedAt == null,
                cancellationToken);
        if (!layoutExists)
        {
            return null;
        }

        var graph = await _graphProvider.GetCurrentAsync(layoutId, cancellationToken);
        if (graph is null)
        {
            return null;
        }

        // The route path is needed only so the upstream walk can avoid stepping onto the route
        // side of the entry signal.
        var path = Pathfinder.FindShortestPath(graph, entrySignalNodeId, exitSignalNodeId);
        if (!path.IsFound)
        {
            return null;
        }

        var approachBlock = FindApproachBlockBehind(graph, entrySignalNodeId, path.Nodes);
        if (approachBlock is not Guid blockNodeId)
        {
            return null;
        }

        // A fresh snapshot is read rather than reusing one, so occupancy reflects the moment of
        // the request.
        var snapshot = await _stateProvider.GetSnapshotAsync(layoutId, organizationId, cancellationToken);
        if (snapshot.IsUnavailable)
        {
            return null;
        }

        // The train counts only if the block is occupied and carries a non-empty train id; a name
        // without an id gives no exemption.
        if (snapshot.State.BlockStatesByNodeId.TryGetValue(blockNodeId, out var block)
            && block.IsOccupied
            && block.OccupyingTrainId is Guid trainId
            && trainId != Guid.Empty)
        {
            return trainId;
        }

        return null;
    }

    /// <summary>
    /// Shared across calls and instances; it is created once per process.
    /// </summary>
    private static readonly IRoutePathfinder Pathfinder = new DijkstraPathfinder();

    /// <summary>
    /// Locates the Block node directly behind (upstream of) a signal: the
    /// nearest Block encountered by walking from the signal's neighbours away
    /// from the route (never re-entering it), stopping at that Block. Returns
    /// <see langword="null"/> when there is no single, unambiguous upstream
    /// Block — harmless: the conflict exemption is then simply not applied.
    /// </summary>
    private static Guid? FindApproachBlockBehind(
        TrackGraph graph, Guid signalNodeId, IReadOnlyList<Guid> routePathNodes)
    {
        if (graph.GetNode(signalNodeId) is null)
        {
            return null;
        }

        // Route nodes are never entered, so the search can only go backwards from the signal.
        var route = new HashSet<Guid>(routePathNodes);
        // The signal itself is marked visited so no walk loops back through it.
        var visited = new HashSet<Guid> { signalNodeId };

        var frontier = new List<Guid>();
        foreach (var neighbor in graph.GetNeighbors(signalNodeId))
        {
            if (!route.Contains(neighbor) && visited.Add(neighbor))
            {
                frontier.Add(neighbor);
            }
        }

        // Walk upstream (away from the route) until a Block is reached; a Block
        // is the stopping point and is not expanded further, so its own
        // (route-side) neighbours are never crossed.
        while (frontier.Count > 0)
        {
            // The search goes layer by layer (breadth-first), so every Block found in one layer is
            // at the same hop distance from the signal.
            var blocksThisLayer = new HashSet<Guid>();
            var nextLayer = new List<Guid>();

            foreach (var nodeId in frontier)
            {
                var node = graph.GetNode(nodeId);
                if (node is not null && node.NodeType == GraphNodeType.Block)
                {
                    blocksThisLayer.Add(nodeId);
                    continue;
                }

                foreach (var neighbor in graph.GetNeighbors(nodeId))
                {
                    if (!route.Contains(neighbor) && visited.Add(neighbor))
                    {
                        nextLayer.Add(neighbor);
                    }
                }
            }

            // One Block at the nearest distance wins, even if other Blocks lie further out.
            if (blocksThisLayer.Count == 1)
            {
                return blocksThisLayer.Single();
            }

            // More than one Block at the same distance: the approach block is
            // genuinely ambiguous — don't exempt anything.
            if (blocksThisLayer.Count > 1)
            {
                return null;
            }

            // If no layer ever holds a Block, the frontier drains and the method returns null.
            frontier = nextLayer;
        }

        return null;
    }

    /// <summary>
    /// Live push — forwards the process-wide live-state cache's change
    /// notifications to the CTC panel. The shared cache is used rather than
    /// <c>_stateProvider</c>, so the subscription does not depend on which
    /// provider instance published the change.
    /// </summary>
    public IDisposable SubscribeLiveStateChanged(Action onChanged)
    {
        ArgumentNullException.ThrowIfNull(onChanged);

        // Capture the tenant so a push for a different organization is ignored —
        // the cache subscription is process-wide across tenants.
        var organizationId = _tenantService.GetCurrentTenantId();
        // Without a tenant there is nothing to filter on, so no handler is attached and disposing
        // is a no-op.
        if (organizationId == Guid.Empty)
        {
            return NoOpDisposable.Instance;
        }

        // The layout identity is not checked — every change is a simple re-pull.
        Action<Guid, Guid> handler = (_, eventOrganizationId) =>
        {
            if (eventOrganizationId == organizationId)
            {
                onChanged();
            }
        };
        // The handler is attached to the shared cache; only disposing the returned subscription
        // removes it.
        _liveCache.Updated += handler;
        return new LiveStateSubscription(_liveCache, handler);
    }

    /// <summary>
    /// Detaches a single handler from the cache, once.
    /// </summary>
    private sealed class LiveStateSubscription : IDisposable
    {
        private ILiveOperationsStateCache? _cache;
        private Action<Guid, Guid>? _handler;

        public LiveStateSubscription(ILiveOperationsStateCache cache, Action<Guid, Guid> handler)
        {
            _cache = cache;
            _handler = handler;
        }

        public void Dispose()
        {
            // Both fields are swapped to null atomically, so repeated or concurrent Dispose calls
            // unsubscribe at most once.
            var cache = Interlocked.Exchange(ref _cache, null);
            var handler = Interlocked.Exchange(ref _handler, null);
            if (cache is not null && handler is not null)
            {
                cache.Updated -= handler;
            }
        }
    }
}

/// <summary>
/// Shared do-nothing disposable for subscriptions that never attached a handler.
/// </summary>
internal sealed class NoOpDisposable : IDisposable
{
    private NoOpDisposable() { }

    public static readonly NoOpDisposable Instance = new();

    public void Dispose()
    {
    }
}

/// <summary>
/// Each call creates its own service scope and resolves
/// <see cref="DesktopCtcPanelCatalog"/> there, so concurrent calls never share
/// a scoped <c>IApplicationDbContext</c>.
/// </summary>
internal sealed class ScopedDesktopCtcPanelCatalog : ICtcPanelCatalog
{
    private readonly IServiceScopeFactory _scopes;

    public ScopedDesktopCtcPanelCatalog(IServiceScopeFactory scopes)
    {
        _scopes = scopes;
    }

    public async Task<CtcLiveState> GetLiveStateAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // The scope and the catalog's DbContext are disposed only after the awaited call
        // completes, because of using plus await.
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DesktopCtcPanelCatalog>()
            .GetLiveStateAsync(layoutId, cancellationToken);
    }

    public async Task<CtcRouteResult> RequestRouteAsync(
        Guid layoutId,
        Guid entrySignalNodeId,
        Guid exitSignalNodeId,
        CancellationToken cancellationToken = default)
    {
        using var scope = _scopes.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<DesktopCtcPanelCatalog>()
            .RequestRouteAsync(layoutId, entrySignalNodeId, exitSignalNodeId, cancellationToken);
    }

    public IDisposable SubscribeLiveStateChanged(Action onChanged)
    {
        // The subscription is on the live-state cache, which outlives this
        // short-lived scope; the returned disposable unsubscribes against it.
        using var scope = _scopes.CreateScope();
        // Disposing the scope right away is fine; the subscription holds only the cache and the
        // handler, not the scoped context.
        return scope.ServiceProvider.GetRequiredService<DesktopCtcPanelCatalog>()
            .SubscribeLiveStateChanged(onChanged);
    }
}
