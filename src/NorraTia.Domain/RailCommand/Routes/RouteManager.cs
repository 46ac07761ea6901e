using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.State;
using NorraTia.Domain.Topology;
using NorraTia.Domain.Topology.Algorithms;

namespace NorraTia.Domain.RailCommand.Routes;

/// <summary>
/// Domain orchestrator for route management within the RailCommand subdomain.
///
/// Responsibilities:
///   - RequestRoute: Accepts node IDs, validates no conflicts, locks turnouts
///     and blocks via LayoutState.SetRoute().
///   - ReleaseBlock: Releases individual blocks from a route as the train advances.
///   - Ad-hoc routing: Supports click-click by using the injected IRoutePathfinder to
///     discover a path between two nodes, then validating and locking the result.
///
/// SOLID: Depends on IRoutePathfinder abstraction (DIP). Single responsibility.
/// </summary>
public sealed class RouteManager : IRouteManager
{
    private readonly IRoutePathfinder _pathfinder;
    private readonly PortAwareDijkstra _portAwarePathfinder;
    private readonly ConflictDetector _conflictDetector;

    public RouteManager(IRoutePathfinder pathfinder)
    {
        _pathfinder = pathfinder;
        _portAwarePathfinder = new PortAwareDijkstra();
        _conflictDetector = new ConflictDetector();
    }

    /// <summary>
    /// Requests a new route spanning the specified node IDs.
    /// Validates no existing active route conflicts, then locks the route's
    /// turnouts and blocks in LayoutState.
    /// </summary>
    public RouteRequestResult RequestRoute(Guid routeId, IReadOnlyList<Guid> nodeIds, LayoutState state)
    {
        // With fewer than two nodes there is no span to lock, so this returns before any conflict
        // check or state change.
        if (nodeIds.Count < 2)
            return RouteRequestResult.Failed(routeId, "Route must contain at least two nodes");

        // Check for conflicts with existing active routes
        var conflicting = FindConflictingRoute(nodeIds, state);
        if (conflicting.HasValue)
            return RouteRequestResult.Conflict(routeId, conflicting.Value);

        // Identify turnout and block node IDs from the layout state
        var turnoutIds = IdentifyTurnouts(nodeIds, state);
        // Every node that is not a known turnout counts as a block, including nodes that state
        // does not hold as blocks.
        var blockIds = IdentifyBlocks(nodeIds, state);

        // Apply route — locks turnouts and marks blocks
        state.SetRoute(routeId, turnoutIds, blockIds);

        return RouteRequestResult.Succeeded(routeId);
    }

    /// <summary>
    /// Performs ad-hoc pathfinding (click-click) between two nodes.
    /// Uses the injected pathfinder on the track graph to discover the route,
    /// then delegates to RequestRoute for validation and locking.
    /// </summary>
    public RouteRequestResult RequestAdHocRoute(
        Guid source,
        Guid destination,
        TrackGraph graph,
        LayoutState state)
    {
        var pathResult = _pathfinder.FindShortestPath(graph, source, destination);

        if (!pathResult.IsFound)
        {
            // The failed result carries a fresh id that names no stored route.
            return RouteRequestResult.Failed(
                Guid.NewGuid(),
                $"No path found from {source} to {destination}");
        }

        var routeId = Guid.NewGuid();
        return RequestRoute(routeId, pathResult.Nodes, state);
    }

    /// <summary>
    /// Releases a specific block from a route as the train advances.
    /// </summary>
    public void ReleaseBlock(Guid routeId, Guid blockId, LayoutState state)
    {
        state.ReleaseRouteBlock(routeId, blockId);
    }

    /// <summary>
    /// Cancels a route and releases all turnouts and blocks immediately.
    /// </summary>
    public void CancelRoute(Guid routeId, LayoutState state)
    {
        state.CancelRoute(routeId);
    }

    /// <summary>
    /// Gets all currently active route IDs from the layout state.
    /// </summary>
    public IReadOnlyList<Guid> GetActiveRoutes(LayoutState state)
    {
        return state.Routes
            .Where(kvp => kvp.Value.IsActive)
            .Select(kvp => kvp.Key)
            .ToList();
    }

    /// <summary>
    /// Checks if a proposed set of node IDs would conflict with any active route.
    /// </summary>
    public bool HasConflict(IReadOnlyList<Guid> proposedNodes, LayoutState state)
    {
        return FindConflictingRoute(proposedNodes, state).HasValue;
    }

    /// <summary>
    /// Finds the ID of an active route that conflicts with the proposed nodes.
    /// Returns null if no conflict exists.
    /// </summary>
    private Guid? FindConflictingRoute(IReadOnlyList<Guid> proposedNodes, LayoutState state)
    {
        foreach (var kvp in state.Routes)
        {
            var routeId = kvp.Key;
            var routeState = kvp.Value;

            if (!routeState.IsActive)
                continue;

            // Combine locked turnout and block IDs for the existing route
            var existingNodes = new List<Guid>();
            existingNodes.AddRange(routeState.LockedTurnoutIds);
            existingNodes.AddRange(routeState.LockedBlockIds);

            var conflictResult = _conflictDetector.DetectConflicts(existingNodes, proposedNodes);

            if (conflictResult.HasConflicts)
                return routeId;
        }

        return null;
    }

    /// <summary>
    /// Identifies which node IDs in the list correspond to known turnouts
    /// in the current layout state.
    /// </summary>
    private static List<Guid> IdentifyTurnouts(IReadOnlyList<Guid> nodeIds, LayoutState state)
    {
        // Turnouts not yet present in state are treated as blocks by IdentifyBlocks.
        return nodeIds.Where(id => state.Turnouts.ContainsKey(id)).ToList();
    }

    /// <summary>
    /// Identifies which node IDs in the list correspond to known blocks
    /// (non-turnout nodes) in the current layout state.
    /// </summary>
    private static List<Guid> IdentifyBlocks(IReadOnlyList<Guid> nodeIds, LayoutState state)
    {
        var turnoutSet = new HashSet<Guid>(state.Turnouts.Keys);
        return nodeIds.Where(id => !turnoutSet.Contains(id)).ToList();
    }

    /// <summary>
    /// Requests a route using port-aware Dijkstra pathfinding.
    /// This respects directed graph semantics (source_port → target_port),
    /// ensuring trains only travel through valid port connections.
    /// Turnouts are locked to the correct position (NORMAL or REVERSE) based on
    /// the port-aware route, and blocks are allocated.
    /// </summary>
    public (RouteRequestResult result, PortAwarePathResult? pathResult) RequestPortAwareRoute(
        Guid source,
        Guid destination,
        TrackGraph graph,
        LayoutState state)
    {
        // Find path using port constraints — direction matters!
        var pathResult = _portAwarePathfinder.FindPath(graph, source, destination);

        if (!pathResult.IsFound)
        {
            return (RouteRequestResult.Failed(
                Guid.NewGuid(),
                $"No port-aware path found from {source} to {destination}"), null);
        }

        // The id is created before validation, so every rejection below reports an id that was
        // never stored.
        var routeId = Guid.NewGuid();

        // Check for conflicts with existing active routes
        var conflicting = FindConflictingRoute(pathResult.NodeIds, state);
        if (conflicting.HasValue)
            return (RouteRequestResult.Conflict(routeId, conflicting.Value), pathResult);

        // Identify blocks: all node IDs in path that are not turnouts with a required route
        var blockIds = pathResult.NodeIds.Where(id => !pathResult.RequiredRoutes.ContainsKey(id)).ToList();

        // A route may not include a block that is currently occupied.
        foreach (var blockId in blockIds)
        {
            if (state.Blocks.TryGetValue(blockId, out var blockState) && blockState.IsOccupied)
                return (RouteRequestResult.Failed(routeId,
                    $"Block {blockId} is occupied by train {blockState.OccupyingTrainId} and cannot be included in route"), pathResult);
        }

        // A route may not claim a turnout that is held by an approach lock.
        foreach (var requiredTurnout in pathResult.RequiredRoutes)
        {
            var turnoutId = requiredTurnout.Key;
            if (state.Turnouts.TryGetValue(turnoutId, out var approachScan) && approachScan.IsApproachLocked)
                return (RouteRequestResult.Failed(routeId,
                    $"Turnout {turnoutId} is approach-locked for train {approachScan.ApproachLockTrainId} " +
                    $"(expires {approachScan.ApproachLockExpiresAtUtc:HH:mm:ss})"), pathResult);
        }

        // Turnout interlocking: verify no requested turnout position conflicts with
        // positions demanded by other active routes' port-aware paths.
        // Two routes must not require the same turnout in different positions simultaneously.
        foreach (var requiredTurnout in pathResult.RequiredRoutes)
        {
            var turnoutId = requiredTurnout.Key;
            var requiredPosition = MapRouteNameToPosition(requiredTurnout.Value);

            // Ensure turnout exists in state (it will be created if not)
            state.EnsureTurnout(turnoutId, requiredPosition);

            if (state.Turnouts.TryGetValue(turnoutId, out var turnoutState))
            {
                // If turnout is locked by another route at a different position, conflict
                if (turnoutState.IsLocked && turnoutState.Position != requiredPosition)
                {
                    return (RouteRequestResult.Failed(
                        routeId,
                        $"Turnout {turnoutId} is locked at {turnoutState.Position} by route {turnoutState.LockedByRouteId}, " +
                        $"but this route requires {requiredPosition}"), pathResult);
                }
            }
        }

        // Set turnout positions to match the port-aware route
        foreach (var requiredTurnout in pathResult.RequiredRoutes)
        {
            var turnoutId = requiredTurnout.Key;
            var requiredPosition = MapRouteNameToPosition(requiredTurnout.Value);

            if (state.Turnouts.TryGetValue(turnoutId, out var turnoutState))
            {
                turnoutState.SetPosition(requiredPosition);
            }
        }

        // Apply route
        var turnoutIdList = pathResult.RequiredRoutes.Keys.ToList();
        state.SetRoute(routeId, turnoutIdList, blockIds);

        return (RouteRequestResult.Succeeded(routeId), pathResult);
    }

    // ── Approach locks ────

    /// <summary>
    /// Applies approach locks to every turnout an active route claimed. While a lock is
    /// held, <see cref="RequestPortAwareRoute"/> refuses routes that need the turnout.
    /// </summary>
    public void ApplyApproachLocks(Guid routeId, Guid trainId, LayoutState state, int timeoutSeconds = 120)
    {
        // An inactive route keeps its LockedTurnoutIds, so this guard stops locks being applied
        // for a route that no longer holds them.
        if (!state.Routes.TryGetValue(routeId, out var route) || !route.IsActive)
            return; // No route or route already released

        foreach (var turnoutId in route.LockedTurnoutIds)
        {
            if (state.Turnouts.TryGetValue(turnoutId, out var turnout))
                turnout.SetApproachLock(trainId, timeoutSeconds);
        }
    }

    /// <summary>
    /// Clears approach locks on all turnouts a route claimed.
    /// Idempotent: turnouts without a lock are unaffected.
    /// </summary>
    public void ClearApproachLocks(Guid routeId, LayoutState state)
    {
        // There is no active check here, so locks can still be cleared after a route has been
        // cancelled but is still stored.
        if (!state.Routes.TryGetValue(routeId, out var route))
            return; // No route found
        foreach (var turnoutId in route.LockedTurnoutIds)
        {
            if (state.Turnouts.TryGetValue(turnoutId, out var turnout) && turnout.IsApproachLocked)
                turnout.ClearApproachLock();
        }
    }

    /// <summary>
    /// Iterates every turnout and expires any approach lock whose timeout has passed.
    /// Returns the number of locks expired.
    /// </summary>
    public int ProcessApproachLockTimers(LayoutState state)
    {
        // One timestamp is used for every turnout, so all locks are judged against the same
        // instant.
        var now = DateTime.UtcNow;
        int purged = 0;
        foreach (var turnout in state.Turnouts.Values)
        {
            if (turnout.TryExpireApproachLock(now))
                purged++;
        }
        return purged;
    }

    /// <summary>
    /// Maps a port-aware route name to a TurnoutPosition.
    /// MAIN, THROUGH, CROSSHORIZ and CROSSVERT map to NORMAL; every other name maps to REVERSE.
    /// </summary>
    private static TurnoutPosition MapRouteNameToPosition(string routeName)
    {
        // The match is case-insensitive; any unknown or misspelled name falls through to Reverse.
        return routeName.ToUpperInvariant() switch
        {
            "MAIN" or "THROUGH" or "CROSSHORIZ" or "CROSSVERT" => TurnoutPosition.Normal,
            _ => TurnoutPosition.Reverse
        };
    }
}
