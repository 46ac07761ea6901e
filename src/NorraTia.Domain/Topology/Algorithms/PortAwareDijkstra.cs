using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// Port-aware Dijkstra that explores (node, port) states rather than just nodes.
/// Internal routes within multi-port nodes are respected during traversal.
/// Active routes from the facility constrain exits at stations that have routes set.
/// </summary>
public sealed class PortAwareDijkstra
{
    public PortAwarePathResult FindPath(
        TrackGraph graph,
        Guid sourceNodeId,
        Guid destinationNodeId,
        IReadOnlyDictionary<Guid, string>? activeRoutes = null,
        TransportMode? modeFilter = null,
        HashSet<Guid>? excludedNodes = null,
        HashSet<Guid>? excludedEdges = null,
        string? sourceArrivalPort = null)
    {
        var source = graph.GetNode(sourceNodeId);
        var target = graph.GetNode(destinationNodeId);
        if (source is null || target is null)
            return PortAwarePathResult.NotFound();

        // Source equal to destination gives a single step with no edges and zero cost, without
        // running the search.
        if (sourceNodeId == destinationNodeId)
        {
            var empty = new PortAwarePathStep(sourceNodeId, null, null, null, null);
            return PortAwarePathResult.Found(
                new[] { empty },
                Array.Empty<Guid>(),
                new Dictionary<Guid, string>(),
                0);
        }

        // Build port-indexed adjacency: nodeId → list of (localPort, edge, neighborPort, neighborId)
        var portEdgeIndex = BuildPortEdgeIndex(graph, modeFilter);

        // Dijkstra over (nodeId, portName) states
        var distances = new Dictionary<DijkstraState, double>();
        var previous = new Dictionary<DijkstraState, PreviousEntry>();
        var visited = new HashSet<DijkstraState>();
        var queue = new PriorityQueue<DijkstraState, double>();

        // Without an arrival port the start state has no port, which lets GetExitPorts offer every
        // exit of the source node; with one, only the exits reachable from that port.
        var startState = new DijkstraState(sourceNodeId, sourceArrivalPort);
        distances[startState] = 0;
        queue.Enqueue(startState, 0);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // A state can be queued several times with different distances; only its first,
            // cheapest dequeue is expanded, later copies are stale and skipped.
            if (!visited.Add(current)) continue;

            // The first time any port of the destination is dequeued it is the cheapest arrival,
            // so the search stops there regardless of which port it arrived by.
            if (current.NodeId == destinationNodeId)
                return ReconstructPath(graph, previous, distances, current, sourceNodeId);

            var node = graph.GetNode(current.NodeId);
            if (node is null) continue;

            // Compute possible exit ports from this state
            var exitPorts = GetExitPorts(node, current.PortName, activeRoutes);

            foreach (var (exitPort, routeCost, routeName) in exitPorts)
            {
                if (!portEdgeIndex.TryGetValue(current.NodeId, out var edgesOnPort))
                    continue;

                foreach (var pe in edgesOnPort)
                {
                    if (!PortMatches(pe.LocalPort, exitPort))
                        continue;

                    // Skip excluded nodes and edges (used by k-shortest path)
                    if (excludedNodes is not null && excludedNodes.Contains(pe.NeighborId))
                        continue;
                    // Edges are excluded by id, in both directions, so a parallel edge between the
                    // same two nodes stays open.
                    if (excludedEdges is not null && excludedEdges.Contains(pe.Edge.Id))
                        continue;

                    // Edges with no length cost 1, so unmeasured track still counts towards the
                    // route. The internal route cost is added on top, e.g. a 1200 mm edge after a
                    // route costing 40 gives 1240.
                    var edgeCost = (pe.Edge.LengthMm ?? 1) + routeCost;
                    var newDist = distances.GetValueOrDefault(current, double.MaxValue) + edgeCost;
                    var neighborState = new DijkstraState(pe.NeighborId, pe.NeighborPort);

                    if (newDist < distances.GetValueOrDefault(neighborState, double.MaxValue))
                    {
                        distances[neighborState] = newDist;
                        previous[neighborState] = new PreviousEntry(current, pe.Edge.Id, exitPort, routeName);
                        queue.Enqueue(neighborState, newDist);
                    }
                }
            }
        }

        return PortAwarePathResult.NotFound();
    }

    // ── Exit port logic ───────────────────────────────────────────────────────

    /// <summary>
    /// For a node with internal routes, determine which ports the train can exit through.
    /// For nodes without internal routes, exits are allowed on any other port,
    /// plus authored reversals.
    /// </summary>
    private static List<(string? ExitPort, double RouteCost, string? RouteName)> GetExitPorts(
        GraphNode node,
        string? arrivalPort,
        IReadOnlyDictionary<Guid, string>? activeRoutes)
    {
        var exits = new List<(string?, double, string?)>();

        // Nodes without ports: a single unnamed exit that matches any edge.
        if (!node.HasPorts)
        {
            exits.Add((null, 0.0, null));
            return exits;
        }

        // No internal routes defined — allow travel through any other port.
        if (node.InternalRoutes.Count == 0)
        {
            foreach (var port in node.Ports)
            {
                if (!string.Equals(port.Name, arrivalPort, StringComparison.OrdinalIgnoreCase))
                    exits.Add((port.Name, 0.0, null));
            }

            // A single-port node with a known arrival has no other port to leave by, so it becomes
            // a dead end that is left back through the same port, at no extra cost.
            if (exits.Count == 0 && arrivalPort is not null && node.Ports.Count == 1)
                exits.Add((arrivalPort, 0.0, null));

            AddAuthoredReversal(node, arrivalPort, exits);
            return exits;
        }

        // Has internal routes: determine which exits are reachable from the arrival port
        if (arrivalPort is null)
        {
            // Starting here: all route exits from any port are reachable.
            foreach (var route in node.InternalRoutes)
            {
                // At the start node every allowed route is offered from either end, because the
                // train has no arrival port yet.
                if (IsRouteAllowed(node.Id, route.RouteName, activeRoutes))
                {
                    exits.Add((route.ToPort, route.CostMs, route.RouteName));
                    if (route.IsBidirectional)
                        exits.Add((route.FromPort, route.CostMs, route.RouteName));
                }
            }
        }
        else
        {
            // Arriving at a specific port: check which routes are reachable from it.
            foreach (var route in node.GetRoutesFrom(arrivalPort))
            {
                if (IsRouteAllowed(node.Id, route.RouteName, activeRoutes))
                {
                    // A route returned for this arrival port may have been authored in the
                    // opposite direction; in that case the train leaves by its FromPort.
                    var exitPort = string.Equals(route.FromPort, arrivalPort, StringComparison.OrdinalIgnoreCase)
                        ? route.ToPort
                        : route.FromPort;
                    exits.Add((exitPort, route.CostMs, route.RouteName));
                }
            }

            AddAuthoredReversal(node, arrivalPort, exits);
        }

        return exits;
    }

    private static void AddAuthoredReversal(
        GraphNode node,
        string? arrivalPort,
        List<(string?, double, string?)> exits)
    {
        if (node.CanReverse is not true || arrivalPort is null)
            return;

        // An empty ReversePorts list allows reversal on every port; a non-empty one limits it to
        // the listed ports.
        if (node.ReversePorts.Count > 0 &&
            !node.ReversePorts.Contains(arrivalPort, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        // A reversal is only added when no existing exit already leaves by the arrival port, so
        // the same port never appears twice with different costs.
        if (exits.Any(e => string.Equals(e.Item1, arrivalPort, StringComparison.OrdinalIgnoreCase)))
            return;

        exits.Add((arrivalPort, 0.0, null));
    }

    private static bool IsRouteAllowed(Guid nodeId, string routeName, IReadOnlyDictionary<Guid, string>? activeRoutes)
    {
        if (activeRoutes is null) return true;
        // Nodes with no active route entry are unconstrained; once a route is set, only that route
        // may be used there.
        if (!activeRoutes.TryGetValue(nodeId, out var activeRoute)) return true;
        return string.Equals(activeRoute, routeName, StringComparison.OrdinalIgnoreCase);
    }

    private static bool PortMatches(string? edgePort, string? exitPort)
    {
        if (edgePort is null && exitPort is null) return true;
        // A missing port on either side matches anything, so an unnamed exit from a portless node
        // accepts every edge of that node.
        if (edgePort is null || exitPort is null) return true; // One end has no port info — permissive
        return string.Equals(edgePort, exitPort, StringComparison.OrdinalIgnoreCase);
    }

    // ── Index building ────────────────────────────────────────────────────────

    private sealed record PortEdgeEntry(string? LocalPort, GraphEdge Edge, Guid NeighborId, string? NeighborPort);

    private static Dictionary<Guid, List<PortEdgeEntry>> BuildPortEdgeIndex(
        TrackGraph graph,
        TransportMode? modeFilter)
    {
        var index = new Dictionary<Guid, List<PortEdgeEntry>>();

        foreach (var edge in graph.Edges)
        {
            if (modeFilter.HasValue && edge.TransportMode != modeFilter.Value)
                continue;

            Index(index, edge.SourceNodeId, edge.SourcePortName, edge, edge.TargetNodeId, edge.TargetPortName);

            // One-way edges are indexed only from their source, so they can never be travelled
            // from the target end.
            if (edge.IsBidirectional)
                Index(index, edge.TargetNodeId, edge.TargetPortName, edge, edge.SourceNodeId, edge.SourcePortName);
        }

        return index;
    }

    private static void Index(
        Dictionary<Guid, List<PortEdgeEntry>> idx,
        Guid localNodeId, string? localPort,
        GraphEdge edge,
        Guid neighborId, string? neighborPort)
    {
        if (!idx.TryGetValue(localNodeId, out var list))
        {
            list = [];
            idx[localNodeId] = list;
        }
        list.Add(new PortEdgeEntry(localPort, edge, neighborId, neighborPort));
    }

    // ── Path reconstruction ───────────────────────────────────────────────────

    private static PortAwarePathResult ReconstructPath(
        TrackGraph graph,
        Dictionary<DijkstraState, PreviousEntry> previous,
        Dictionary<DijkstraState, double> distances,
        DijkstraState destination,
        Guid sourceNodeId)
    {
        // Build raw path backwards
        var raw = new List<(DijkstraState State, DijkstraState NextState, PreviousEntry Prev)>();
        var cur = destination;
        // The start state has no previous entry, so this walk ends at the source. The list is
        // built from the destination backwards and then reversed.
        while (previous.TryGetValue(cur, out var prev))
        {
            raw.Add((prev.PrevState, cur, prev));
            cur = prev.PrevState;
        }
        raw.Reverse();

        var steps = new List<PortAwarePathStep>();
        var edgeIds = new List<Guid>();
        var requiredRoutes = new Dictionary<Guid, string>();

        // First step: source node
        var firstDeparture = raw.Count > 0 ? raw[0].Prev.DeparturePort : null;
        var firstRoute = raw.Count > 0 ? raw[0].Prev.RouteName : null;
        // Routes are recorded only where one is actually used, so portless nodes and reversals add
        // no entry to RequiredRoutes.
        if (firstRoute is not null)
            requiredRoutes[sourceNodeId] = firstRoute;

        steps.Add(new PortAwarePathStep(sourceNodeId, null, firstDeparture, null, firstRoute));

        for (int i = 0; i < raw.Count; i++)
        {
            var (_, dst, prev) = raw[i];
            edgeIds.Add(prev.EdgeId);

            var arrivalPort = dst.PortName;
            string? nextDeparture = null;
            string? nextRoute = null;

            // The route and departure port used at a node are stored on the entry of the following
            // hop, so each step borrows them from the next one. The final node has neither.
            if (i + 1 < raw.Count)
            {
                nextDeparture = raw[i + 1].Prev.DeparturePort;
                nextRoute = raw[i + 1].Prev.RouteName;
                if (nextRoute is not null)
                    requiredRoutes[dst.NodeId] = nextRoute;
            }

            steps.Add(new PortAwarePathStep(dst.NodeId, arrivalPort, nextDeparture, prev.EdgeId, nextRoute));
        }

        // The destination was reached through the search, so its distance is always present here;
        // the fallback of zero is never used.
        var cost = distances.GetValueOrDefault(destination, 0);
        return PortAwarePathResult.Found(steps, edgeIds, requiredRoutes, cost);
    }

    // ── Inner types ───────────────────────────────────────────────────────────

    private readonly record struct DijkstraState(Guid NodeId, string? PortName);

    private sealed record PreviousEntry(
        DijkstraState PrevState,
        Guid EdgeId,
        string? DeparturePort,
        string? RouteName);
}

/// <summary>
/// Result of a port-aware Dijkstra search.
/// </summary>
public sealed class PortAwarePathResult
{
    public bool IsFound { get; }
    public IReadOnlyList<Guid> NodeIds { get; }
    public IReadOnlyList<Guid> EdgeIds { get; }
    public IReadOnlyList<PortAwarePathStep> Steps { get; }
    /// <summary>Nodes along the path that require an active route for correct routing.</summary>
    public IReadOnlyDictionary<Guid, string> RequiredRoutes { get; }
    public double TotalCost { get; }

    private PortAwarePathResult(
        bool isFound,
        IReadOnlyList<Guid> nodeIds,
        IReadOnlyList<Guid> edgeIds,
        IReadOnlyList<PortAwarePathStep> steps,
        IReadOnlyDictionary<Guid, string> requiredRoutes,
        double totalCost)
    {
        IsFound = isFound;
        NodeIds = nodeIds;
        EdgeIds = edgeIds;
        Steps = steps;
        RequiredRoutes = requiredRoutes;
        TotalCost = totalCost;
    }

    /// <summary>
    /// NodeIds is taken from the steps, so it always has the same order and count as Steps,
    /// including the source.
    /// </summary>
    public static PortAwarePathResult Found(
        IReadOnlyList<PortAwarePathStep> steps,
        IReadOnlyList<Guid> edgeIds,
        IReadOnlyDictionary<Guid, string> requiredRoutes,
        double totalCost) =>
        new(true, steps.Select(s => s.NodeId).ToList(), edgeIds, steps, requiredRoutes, totalCost);

    /// <summary>
    /// Not found returns empty collections rather than null, so callers can iterate them without
    /// checking.
    /// </summary>
    public static PortAwarePathResult NotFound() =>
        new(false, Array.Empty<Guid>(), Array.Empty<Guid>(),
            Array.Empty<PortAwarePathStep>(), new Dictionary<Guid, string>(), 0);
}
