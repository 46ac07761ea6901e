/*
 * Keeps per-layout route definitions and their runtime state in memory and turns set, clear,
 * release and timer requests into interlocking locks, simulation throw commands and route events.
 * Definitions and states are stored in parallel dictionaries keyed by layout and then route id,
 * and state entries are created on demand when a route is queried or changed. SetRoute checks for
 * conflicts against active routes, locks turnouts and then queues turnout and slip commands.
 * Clearing happens directly, after a train clears with automatic or fleeting release, or from
 * ProcessTick when a countdown runs out. Each change is published synchronously to that layout's
 * subscribers.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.Routing;
using NorraTia.Domain.Topology;
using NorraTia.Domain.Topology.Algorithms;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Manages predefined routes and fleeting routes. Routes bundle turnout positions, interlock
/// requirements, and release logic. Supports registration, set/clear, conflict detection, and
/// automatic release via timers.
///
/// Thread-safe: all mutable state lives in ConcurrentDictionary instances.
/// </summary>
public class RouteDefinitionService : IRouteDefinitionService
{
    /// <summary>
    /// Only the logger is required; the other three dependencies may be null, so every method tests
    /// them before use.
    /// </summary>
    private readonly ILogger<RouteDefinitionService> _logger;
    private readonly ISimulationEngine _simulationEngine;
    private readonly IInterlockingService _interlockingService;
    private readonly IGraphCacheService _graphCache;
    /// <summary>
    /// One pathfinder instance is shared by all FindAdHocRoute calls on this service.
    /// </summary>
    private readonly PortAwareDijkstra _portAwarePathfinder = new();

    // Per-layout route definitions
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, Application.Interfaces.RouteDefinition>> _routes = new();

    // Per-layout route runtime state
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, InternalRouteState>> _states = new();

    // Subscribers for state changes
    private readonly ConcurrentDictionary<Guid, List<Action<RouteEvent>>> _subscribers = new();

    /// <summary>
    /// The null-forgiving assignments let the optional services be stored as null.
    /// </summary>
    public RouteDefinitionService(
        ILogger<RouteDefinitionService> logger,
        ISimulationEngine? simulationEngine = null,
        IInterlockingService? interlockingService = null,
        IGraphCacheService? graphCache = null)
    {
        _logger = logger;
        _simulationEngine = simulationEngine!;
        _interlockingService = interlockingService!;
        _graphCache = graphCache!;
    }

    public Application.Interfaces.RouteDefinition RegisterRoute(Guid layoutId, RouteRegistration request)
    {
        // Registration does no validation: a missing Id becomes a fresh GUID string, null aspect
        // and indicator lists become empty lists, and a null auto-release timer becomes 0, which
        // means no countdown.
        var route = new Application.Interfaces.RouteDefinition
        {
            Id = string.IsNullOrEmpty(request.Id) ? Guid.NewGuid().ToString() : request.Id,
            Name = request.Name,
            Type = request.Type,
            StartSignalId = request.StartSignalId,
            EndSignalId = request.EndSignalId,
            StartBlockId = request.StartBlockId,
            EndBlockId = request.EndBlockId,
            TurnoutPositions = request.TurnoutPositions,
            CrossingPositions = request.CrossingPositions,
            SignalAspects = request.SignalAspects ?? new List<RouteSignalAspect>(),
            TrackIndicatorElementIds = request.TrackIndicatorElementIds ?? new List<string>(),
            Priority = request.Priority,
            ReleaseMode = request.ReleaseMode,
            AutoReleaseTimerSeconds = request.AutoReleaseTimerSeconds ?? 0,
            Fleeting = request.Fleeting,
            SequentialDelayMs = request.SequentialDelayMs
        };

        var routeDict = _routes.GetOrAdd(layoutId, _ => new());
        // Registering an id that already exists replaces the definition and also resets its state
        // below, without releasing any interlocking lock held under that id.
        routeDict[route.Id] = route;

        var stateDict = _states.GetOrAdd(layoutId, _ => new());
        stateDict[route.Id] = new InternalRouteState();

        _logger.LogInformation("Registered route {Id} ({Name}): {Start} → {End}, {TurnoutCount} turnouts",
            route.Id, route.Name, route.StartSignalId ?? route.StartBlockId,
            route.EndSignalId ?? route.EndBlockId, route.TurnoutPositions.Count);

        return route;
    }

    /// <summary>
    /// The interlocking lock is released before the definition and state are removed, and no route
    /// event is raised.
    /// </summary>
    public void UnregisterRoute(Guid layoutId, string routeId)
    {
        _interlockingService?.ReleaseRoute(layoutId, routeId);
        if (_routes.TryGetValue(layoutId, out var dict))
            dict.TryRemove(routeId, out _);
        if (_states.TryGetValue(layoutId, out var stateDict))
            stateDict.TryRemove(routeId, out _);
    }

    public Application.Interfaces.RouteDefinition? GetRoute(Guid layoutId, string routeId)
    {
        // Returns the stored instance itself, so changes made through it, such as SetFleeting, are
        // seen by every later lookup.
        return _routes.TryGetValue(layoutId, out var dict) && dict.TryGetValue(routeId, out var route) ? route : null;
    }

    public IReadOnlyList<Application.Interfaces.RouteDefinition> GetRoutes(Guid layoutId)
    {
        // The ToList copy lets callers enumerate safely while other threads register or remove
        // routes.
        return _routes.TryGetValue(layoutId, out var dict) ? dict.Values.ToList() : Array.Empty<Application.Interfaces.RouteDefinition>();
    }

    public Application.Interfaces.RouteDefinition? FindRoute(Guid layoutId, string startElementId, string endElementId)
    {
        // Either end can match a signal id or a block id; among several matches the highest
        // Priority wins. For example, routes with priorities 1 and 5 from "S1" to "B7" both match,
        // and the priority 5 route is returned.
        return GetRoutes(layoutId)
            .Where(r => (r.StartSignalId == startElementId || r.StartBlockId == startElementId) &&
                        (r.EndSignalId == endElementId || r.EndBlockId == endElementId))
            .OrderByDescending(r => r.Priority)
            .FirstOrDefault();
    }

    /// <summary>
    /// Computes a port-aware route between two arbitrary track elements, then registers it as a
    /// temporary route. The route's turnout/slip/transfer-table positions are projected
    /// from the signalling device resolver, so arm direction and track aspect match the
    /// path's entry ports. Returns the registered route, or null if no path exists or a device
    /// conflict was found.
    /// </summary>
    public Application.Interfaces.RouteDefinition? FindAdHocRoute(Guid layoutId, Guid organizationId,
        string startElementId, string endElementId)
    {
        // Without a graph cache or a cached snapshot for this layout and organisation, no path can
        // be searched.
        var snapshot = _graphCache?.GetSnapshot(layoutId, organizationId);
        if (snapshot == null)
        {
            _logger.LogDebug("No cached graph snapshot for layout {LayoutId}, cannot pathfind ad-hoc route", layoutId);
            return null;
        }

        var graph = snapshot.Graph;

        // Resolve start and end nodes from element IDs — try GUID first, then name
        var startNode = ResolveGraphNode(graph, startElementId);
        // Each end is looked up separately, so one id can resolve by cell GUID and the other by
        // display name.
        var endNode = ResolveGraphNode(graph, endElementId);
        if (startNode == null || endNode == null)
        {
            _logger.LogDebug("Cannot resolve graph nodes for {Start} → {End}", startElementId, endElementId);
            return null;
        }

        // Port-aware Dijkstra: controllable-turnout and transfer-table entry ports filtered to
        // the route's travel direction, so the computed path never exits a device on a diverging (or
        // wrong) port.
        var path = _portAwarePathfinder.FindPath(graph, startNode.Id, endNode.Id);

        if (!path.IsFound)
        {
            _logger.LogDebug("No port-aware path from {Start} to {End}", startElementId, endElementId);
            return null;
        }

        // Resolve the path into device positions, projecting from the resolver so arm
        // direction and track aspect come from the arm's proceed-geometry, not the geographic edge.
        var graphPath = new GraphPath
        {
            FromNodeId = startNode.Id,
            ToNodeId = endNode.Id,
            EdgeIds = path.EdgeIds.ToList(),
        };

        // ToDictionary throws if two live edges or nodes share an Id.
        var edgeMap = snapshot.LiveEdges.ToDictionary(e => e.Id);
        var nodeMap = snapshot.LiveNodes.ToDictionary(n => n.Id);
        // Conflicts here mean the path itself asks one device for incompatible positions; no route
        // is registered in that case.
        var required = RequiredDevicePositionsResolver.ForPath(graphPath, edgeMap, nodeMap);

        if (required.Conflicts.Count > 0)
        {
            _logger.LogWarning("Ad-hoc route {Start} → {End} refused: {Count} device conflict(s)",
                startElementId, endElementId, required.Conflicts.Count);
            return null;
        }

        // Cell id → display name, for provenance and indicator resolution.
        var cellIdToName = BuildCellIdToName(snapshot, graph);

        var (turnouts, crossings) = Application.Services.RailCommand
            .RouteDevicePositionProjection.Project(required, cellIdToName);

        // Each successful call registers a new route under a fresh id, and it stays registered
        // until UnregisterRoute is called. The caller's element ids, not resolved node ids, become
        // the start and end block ids.
        var adHocId = $"adhoc-{Guid.NewGuid():N}";
        var route = RegisterRoute(layoutId, new RouteRegistration
        {
            Id = adHocId,
            Name = $"{startElementId} → {endElementId}",
            Type = RouteType.Main,
            StartBlockId = startElementId,
            EndBlockId = endElementId,
            TurnoutPositions = turnouts,
            CrossingPositions = crossings,
            ReleaseMode = RouteReleaseMode.Automatic
        });

        _logger.LogInformation("Ad-hoc route {RouteId} found: {Start} → {End}, {Turnouts} turnouts, {Crossings} slip/crossings, cost {Cost}",
            adHocId, startElementId, endElementId, turnouts.Count, crossings.Count, path.TotalCost);
        return route;
    }

    /// <summary>Maps device cell id → graph node display name for provenance and indicator resolution.</summary>
    private static Dictionary<Guid, string> BuildCellIdToName(DerivedGraphSnapshot snapshot, TrackGraph graph)
    {
        // Cells whose node id is null, or whose node is missing from the graph, are left out, so a
        // projection lookup for them finds no name.
        var map = new Dictionary<Guid, string>();
        foreach (var (cellId, nodeId) in snapshot.CellToNode)
        {
            if (nodeId is { } nid && graph.GetNode(nid) is { } node)
                map[cellId] = node.Name;
        }
        return map;
    }

    /// <summary>
    /// Resolves a graph node by element ID — first tries as GUID (direct cell ID reference),
    /// then falls back to matching by display name (case-insensitive).
    /// </summary>
    private static GraphNode? ResolveGraphNode(TrackGraph graph, string elementId)
    {
        // Try as GUID first (topology cell ID)
        if (Guid.TryParse(elementId, out var cellId))
        {
            // A string that parses as a GUID but names no node falls through to the name search.
            var byId = graph.GetNode(cellId);
            if (byId != null) return byId;
        }

        // Fall back to display name match (case-insensitive)
        return graph.Nodes.FirstOrDefault(n =>
            string.Equals(n.Name, elementId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Steps run in this order: conflict check, interlocking lock, turnout commands, state update,
    /// RouteSet event, slip commands. A failure in the first two steps returns before any command
    /// is queued or any state changes.
    /// </summary>
    public RouteSetResult SetRoute(Guid layoutId, string routeId)
    {
        var route = GetRoute(layoutId, routeId);
        if (route == null)
            return RouteSetResult.Fail("Route not found");

        // Check for conflicts with active routes
        var conflicts = FindConflicts(layoutId, routeId);
        if (conflicts.Count > 0)
        {
            NotifySubscribers(layoutId, new RouteEvent
            {
                RouteId = routeId, RouteName = route.Name, EventType = RouteEventType.RouteConflict
            });
            return RouteSetResult.Fail($"Route conflicts with: {string.Join(", ", conflicts)}", conflicts);
        }

        // Interlocking: lock route elements via InterlockingService
        var elementIds = route.TurnoutPositions.Select(t => t.TurnoutId).ToList();
        if (_interlockingService != null && elementIds.Count > 0)
        {
            var lockResult = _interlockingService.LockRoute(layoutId, routeId, elementIds);
            if (!lockResult.Permitted)
                return RouteSetResult.Fail($"Cannot lock route elements: {lockResult.DenialReason}");
        }

        // Align turnouts and enqueue simulation commands for turnout positions
        int aligned = 0;
        foreach (var turnout in route.TurnoutPositions)
        {
            if (_simulationEngine != null)
            {
                var throwCmd = new ThrowTurnoutCommand
                {
                    TurnoutId = turnout.TurnoutId,
                    Position = turnout.RequiredPosition
                };
                _simulationEngine.EnqueueCommand(layoutId, throwCmd);
            }
            // Turnouts are counted even when no simulation engine exists, so the returned count is
            // the number of turnout positions in the route, not confirmed movements.
            aligned++;
        }

        var state = GetInternalState(layoutId, routeId);
        state.Status = RouteStatus.Set;
        state.SetAtUtc = DateTime.UtcNow;
        // Partial releases from a previous run are discarded, so a route set again starts with
        // every element held.
        state.ReleasedElements.Clear();

        // With a timer of 0 the countdown is left as it was. ClearRoute and new state both leave
        // it null, so ProcessTick never expires the route.
        if (route.AutoReleaseTimerSeconds > 0)
            state.AutoReleaseRemaining = TimeSpan.FromSeconds(route.AutoReleaseTimerSeconds);

        // Subscribers get RouteSet before the slip commands are queued, so handlers run while slip
        // commands for this route are still outstanding.
        NotifySubscribers(layoutId, new RouteEvent
        {
            RouteId = routeId, RouteName = route.Name, EventType = RouteEventType.RouteSet
        });

        // Align slip/crossing devices — each device's required state is pre-resolved by
        // projection, so 'normal'/'diverging' comes from the resolver, never from a guess.
        int slipsAligned = 0;
        foreach (var crossing in route.CrossingPositions)
        {
            if (_simulationEngine != null)
            {
                var throwCmd = new ThrowSlipCommand
                {
                    SlipId = crossing.CrossingId,
                    RequiredInternalRoute = crossing.RequiredInternalRoute
                };
                _simulationEngine.EnqueueCommand(layoutId, throwCmd);
            }
            slipsAligned++;
        }

        _logger.LogInformation("Route {Id} ({Name}) set — {Aligned} turnout(s), {Slips} slip/crossing(s) aligned",
            routeId, route.Name, aligned, slipsAligned);
        return RouteSetResult.Ok(aligned);
    }

    /// <summary>
    /// The current status is not checked, so clearing a route that is not set still releases the
    /// lock, resets the state and raises RouteCleared.
    /// </summary>
    public RouteSetResult ClearRoute(Guid layoutId, string routeId)
    {
        var route = GetRoute(layoutId, routeId);
        if (route == null)
            return RouteSetResult.Fail("Route not found");

        // Interlocking: release route lock
        _interlockingService?.ReleaseRoute(layoutId, routeId);

        var state = GetInternalState(layoutId, routeId);
        state.Status = RouteStatus.Released;
        // Clearing the countdown stops ProcessTick from firing a second expiry for the same
        // setting. ReleasedElements stays as it is until the next SetRoute.
        state.AutoReleaseRemaining = null;

        NotifySubscribers(layoutId, new RouteEvent
        {
            RouteId = routeId, RouteName = route.Name, EventType = RouteEventType.RouteCleared
        });

        return RouteSetResult.Ok(0);
    }

    /// <summary>
    /// The route's existence is not checked. GetInternalState creates a state entry for an unknown
    /// id, and the event carries no route name.
    /// </summary>
    public void ReleaseElement(Guid layoutId, string routeId, string elementId)
    {
        // Interlocking: release partial element lock
        _interlockingService?.ReleaseRouteElement(layoutId, routeId, elementId);

        var state = GetInternalState(layoutId, routeId);
        // The Contains check keeps the list free of duplicates when the same element is released
        // twice.
        if (!state.ReleasedElements.Contains(elementId))
            state.ReleasedElements.Add(elementId);

        NotifySubscribers(layoutId, new RouteEvent
        {
            RouteId = routeId, EventType = RouteEventType.ElementReleased
        });
    }

    /// <summary>
    /// Querying an unknown id still creates a state entry as a side effect; the name then falls
    /// back to the id and fleeting reads false.
    /// </summary>
    public RouteState GetRouteState(Guid layoutId, string routeId)
    {
        var route = GetRoute(layoutId, routeId);
        var internalState = GetInternalState(layoutId, routeId);

        return new RouteState
        {
            RouteId = routeId,
            RouteName = route?.Name ?? routeId,
            Status = internalState.Status,
            IsFleeting = route?.Fleeting ?? false,
            SetAtUtc = internalState.SetAtUtc,
            AutoReleaseRemaining = internalState.AutoReleaseRemaining,
            ReleasedElements = internalState.ReleasedElements.ToList()
        };
    }

    /// <summary>
    /// Occupied counts as active together with Set, so an occupied route still blocks conflicting
    /// routes in FindConflicts.
    /// </summary>
    public IReadOnlyList<RouteState> GetActiveRoutes(Guid layoutId)
    {
        return GetAllRouteStates(layoutId)
            .Where(r => r.Status == RouteStatus.Set || r.Status == RouteStatus.Occupied)
            .ToList();
    }

    public IReadOnlyList<RouteState> GetAllRouteStates(Guid layoutId)
    {
        // States are built only for registered routes, so state entries for unknown ids created
        // elsewhere never show up here.
        return GetRoutes(layoutId).Select(r => GetRouteState(layoutId, r.Id)).ToList();
    }

    /// <summary>
    /// Only disagreement counts: a device both routes require in the same position is allowed. For
    /// example, T1 Normal in one route and T1 Reverse in the other is a conflict, while T1 Normal
    /// in both is not.
    /// </summary>
    public bool RoutesConflict(Guid layoutId, string routeId1, string routeId2)
    {
        var r1 = GetRoute(layoutId, routeId1);
        var r2 = GetRoute(layoutId, routeId2);
        // An unknown id on either side means no conflict rather than an error.
        if (r1 == null || r2 == null) return false;

        // Two routes conflict if they require opposite positions on the same turnout
        foreach (var tp1 in r1.TurnoutPositions)
        {
            var tp2 = r2.TurnoutPositions.FirstOrDefault(t => t.TurnoutId == tp1.TurnoutId);
            if (tp2 != null && tp2.RequiredPosition != tp1.RequiredPosition)
                return true;
        }

        // Two routes also conflict if a slip/crossing's internal route differs between them.
        foreach (var cp1 in r1.CrossingPositions)
        {
            var cp2 = r2.CrossingPositions.FirstOrDefault(c => c.CrossingId == cp1.CrossingId);
            // Internal slip routes are compared ignoring case, so "Normal" and "normal" agree.
            if (cp2 != null && !string.Equals(cp2.RequiredInternalRoute, cp1.RequiredInternalRoute, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public void SetFleeting(Guid layoutId, string routeId, bool enabled)
    {
        var route = GetRoute(layoutId, routeId);
        if (route != null)
        {
            // The flag is written straight onto the shared definition. Only enabling raises an
            // event; disabling happens silently.
            route.Fleeting = enabled;
            if (enabled)
                NotifySubscribers(layoutId, new RouteEvent
                {
                    RouteId = routeId, RouteName = route.Name, EventType = RouteEventType.RouteFleeted
                });
        }
    }

    public void NotifyTrainCleared(Guid layoutId, string routeId)
    {
        var route = GetRoute(layoutId, routeId);
        if (route == null) return;

        NotifySubscribers(layoutId, new RouteEvent
        {
            RouteId = routeId, RouteName = route.Name, EventType = RouteEventType.TrainCleared
        });

        // Subscribers first see TrainCleared, then RouteCleared from ClearRoute, and for fleeting
        // routes the events of the new SetRoute. The result of SetRoute is not checked, so a
        // conflict at re-arm leaves the route released.
        if (route.Fleeting)
        {
            // Fleeting: auto-release and re-arm
            ClearRoute(layoutId, routeId);
            SetRoute(layoutId, routeId);
        }
        else if (route.ReleaseMode == RouteReleaseMode.Automatic)
        {
            ClearRoute(layoutId, routeId);
        }
    }

    /// <summary>
    /// Each call subtracts the elapsed time from every set route that has a countdown. For example,
    /// 5 s remaining and ticks of 2 s give 3 s, then 1 s, then -1 s, when the route expires.
    /// </summary>
    public void ProcessTick(Guid layoutId, TimeSpan elapsed)
    {
        if (!_states.TryGetValue(layoutId, out var stateDict)) return;

        // Iterating over a copy of the entries lets ClearRoute change state while the loop runs.
        foreach (var (routeId, state) in stateDict.ToArray())
        {
            if (state.Status == RouteStatus.Set && state.AutoReleaseRemaining.HasValue)
            {
                state.AutoReleaseRemaining = state.AutoReleaseRemaining.Value - elapsed;
                if (state.AutoReleaseRemaining <= TimeSpan.Zero)
                {
                    // Auto-release timer expired
                    var route = GetRoute(layoutId, routeId);
                    NotifySubscribers(layoutId, new RouteEvent
                    {
                        RouteId = routeId, RouteName = route?.Name ?? routeId,
                        EventType = RouteEventType.AutoReleaseExpired
                    });
                    // The AutoReleaseExpired event goes out before ClearRoute, so subscribers see
                    // AutoReleaseExpired followed by RouteCleared for the same route.
                    ClearRoute(layoutId, routeId);
                }
            }
        }
    }

    /// <summary>
    /// Each layout's callback list is locked on the list itself. Disposing the returned handle
    /// removes the callback again.
    /// </summary>
    public IDisposable Subscribe(Guid layoutId, Action<RouteEvent> callback)
    {
        var subs = _subscribers.GetOrAdd(layoutId, _ => new List<Action<RouteEvent>>());
        lock (subs) subs.Add(callback);
        return new Unsubscriber(() => { lock (subs) subs.Remove(callback); });
    }

    // --- Private helpers ---

    private InternalRouteState GetInternalState(Guid layoutId, string routeId)
    {
        // State is created lazily, so callers never receive null even for routes that were never
        // registered.
        var stateDict = _states.GetOrAdd(layoutId, _ => new());
        return stateDict.GetOrAdd(routeId, _ => new InternalRouteState());
    }

    private List<string> FindConflicts(Guid layoutId, string routeId)
    {
        var activeRoutes = GetActiveRoutes(layoutId);
        var conflicts = new List<string>();

        foreach (var active in activeRoutes)
        {
            if (active.RouteId == routeId) continue;
            if (RoutesConflict(layoutId, routeId, active.RouteId))
                conflicts.Add(active.RouteId);
        }

        return conflicts;
    }

    /// <summary>
    /// Callbacks are copied under the lock and run outside it, so a handler can subscribe,
    /// unsubscribe or call back into the service without changing the list being iterated. Each
    /// handler runs synchronously on the calling thread, and an exception is logged so the
    /// remaining handlers still run.
    /// </summary>
    private void NotifySubscribers(Guid layoutId, RouteEvent evt)
    {
        if (!_subscribers.TryGetValue(layoutId, out var subs)) return;
        Action<RouteEvent>[] snapshot;
        lock (subs) snapshot = subs.ToArray();
        foreach (var sub in snapshot)
        {
            try { sub(evt); }
            catch (Exception ex) { _logger.LogWarning(ex, "Route subscriber error"); }
        }
    }

    // --- Internal state types ---

    private class InternalRouteState
    {
        /// <summary>
        /// Starts at the enum's default value until SetRoute or ClearRoute assigns a status.
        /// </summary>
        public RouteStatus Status { get; set; }
        public DateTime? SetAtUtc { get; set; }
        /// <summary>
        /// Null means no countdown; ProcessTick counts down only while Status is Set and this has a
        /// value.
        /// </summary>
        public TimeSpan? AutoReleaseRemaining { get; set; }
        /// <summary>
        /// Filled by ReleaseElement, emptied by SetRoute, and copied by GetRouteState so callers
        /// never hold the live list.
        /// </summary>
        public List<string> ReleasedElements { get; set; } = new();
    }

    private class Unsubscriber : IDisposable
    {
        private readonly Action _onDispose;
        public Unsubscriber(Action onDispose) => _onDispose = onDispose;
        /// <summary>
        /// Each Dispose runs the removal again. List.Remove deletes only one matching entry, so a
        /// callback subscribed twice needs two handles disposed.
        /// </summary>
        public void Dispose() => _onDispose();
    }
}
