using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// Port-aware Yen's K-Shortest Paths algorithm for finding the K shortest paths
/// between a source and destination using port-aware Dijkstra's algorithm.
///
/// Key difference from <see cref="YenKShortestPaths"/>: Uses <see cref="PortAwareDijkstra"/>
/// internally, which respects the turnout port model (isFacing/isTrailing/isMainline/isDiverging).
/// Two paths through the same node via different ports are distinct alternatives.
/// </summary>
public sealed class PortAwareYenKSP
{
    private readonly PortAwareDijkstra _dijkstra = new();

    /// <summary>
    /// Finds the K shortest paths from source to destination using port-aware topology.
    /// </summary>
    /// <param name="graph">The track graph.</param>
    /// <param name="sourceNodeId">The source node.</param>
    /// <param name="destinationNodeId">The destination node.</param>
    /// <param name="k">Number of paths to find.</param>
    /// <param name="activeRoutes">Optional route switch state for turnout position filtering.</param>
    /// <param name="modeFilter">Optional traversability mode filter.</param>
    /// <returns>List of path results, sorted by cost (shortest first).</returns>
    public IReadOnlyList<PortAwarePathResult> FindKShortestPaths(
        TrackGraph graph,
        Guid sourceNodeId,
        Guid destinationNodeId,
        int k,
        IReadOnlyDictionary<Guid, string>? activeRoutes = null,
        TransportMode? modeFilter = null)
    {
        // K below 1 is rejected before any search runs, so a zero or negative count throws instead
        // of returning an empty list.
        ArgumentOutOfRangeException.ThrowIfLessThan(k, 1, nameof(k));

        var result = new List<PortAwarePathResult>();
        // Ordered by cost, then by insertion sequence; without the sequence two different paths of
        // equal cost would compare equal and the set would silently drop one.
        var candidates = new SortedSet<(double cost, int seq, PortAwarePathResult path)>(
            Comparer<(double cost, int seq, PortAwarePathResult path)>.Create((a, b) =>
            {
                var costCompare = a.cost.CompareTo(b.cost);
                if (costCompare != 0) return costCompare;
                return a.seq.CompareTo(b.seq);
            }));
        var seq = 0;

        // Find the shortest path A_1 using port-aware Dijkstra
        var shortestPath = _dijkstra.FindPath(
            graph, sourceNodeId, destinationNodeId,
            activeRoutes, modeFilter);

        if (!shortestPath.IsFound)
        {
            // An unreachable destination yields an empty list, never a list with a not-found
            // entry.
            return result;
        }

        result.Add(shortestPath);

        // Iterate to find K-1 more paths
        for (int i = 1; i < k; i++)
        {
            // Only the most recently accepted path is spurred each round, so candidates from
            // earlier rounds stay in the set and compete with new ones.
            var previousPath = result[i - 1];

            // The last node is the destination and has no outgoing edge to spur from, hence Count
            // - 1.
            for (int spurIdx = 0; spurIdx < previousPath.NodeIds.Count - 1; spurIdx++)
            {
                var spurNodeId = previousPath.NodeIds[spurIdx];
                var rootNodeIds = previousPath.NodeIds.Take(spurIdx + 1).ToList();
                var rootEdgeIds = previousPath.EdgeIds.Take(spurIdx).ToList();

                // Forbidden edges: edges from the spur node in already-found paths that share this root
                var forbiddenEdgeIds = new HashSet<Guid>();
                foreach (var p in result)
                {
                    // Any found path with the same root prefix (the same edges, hence the same
                    // nodes) has its next edge blocked, so the spur search cannot reproduce a path
                    // already returned.
                    if (p.EdgeIds.Count > spurIdx &&
                        p.EdgeIds.Take(spurIdx).SequenceEqual(rootEdgeIds))
                    {
                        // Blocking is by edge, so a parallel edge between the same two nodes stays
                        // open to the spur search.
                        forbiddenEdgeIds.Add(p.EdgeIds[spurIdx]);
                    }
                }

                // Forbidden nodes: nodes on the root path (except spur node) must not be revisited
                var forbiddenNodes = new HashSet<Guid>(rootNodeIds.Where(n => n != spurNodeId));

                // Find the shortest path from spur node to destination, leaving the spur node only
                // by the exits reachable from the port the root arrived on
                var spurPath = _dijkstra.FindPath(
                    graph, spurNodeId, destinationNodeId,
                    activeRoutes, modeFilter,
                    forbiddenNodes,
                    forbiddenEdgeIds,
                    sourceArrivalPort: previousPath.Steps[spurIdx].ArrivalPort);

                if (spurPath is { IsFound: true, })
                {
                    // Stitch root + spur paths
                    var stitchedPath = StitchPaths(
                        graph, previousPath, spurPath, spurIdx);

                    // A stitched path is compared by edge sequence, so two routes over the same
                    // nodes by different edges (and so different ports) are both kept.
                    if (stitchedPath != null &&
                        !result.Any(p => p.EdgeIds.SequenceEqual(stitchedPath.EdgeIds)) &&
                        !candidates.Any(c => c.path.EdgeIds.SequenceEqual(stitchedPath.EdgeIds)))
                    {
                        // The sequence counter makes each tuple unique in the set even when costs
                        // tie.
                        candidates.Add((stitchedPath.TotalCost, seq++, stitchedPath));
                    }
                }
            }

            if (candidates.Count == 0)
                break;

            // The cheapest remaining candidate becomes the next result; ties go to the earliest
            // inserted one.
            var next = candidates.Min;
            candidates.Remove(next);
            result.Add(next.path);
        }

        return result;
    }

    /// <summary>
    /// Stitches a root path (from source to spur node) with a spur path (from spur node to destination).
    /// Returns a complete port-aware path with its edge IDs.
    /// </summary>
    private static PortAwarePathResult? StitchPaths(
        TrackGraph graph,
        PortAwarePathResult rootPath,
        PortAwarePathResult spurPath,
        int spurIndex)
    {
        // Build the stitched path step by step
        var stitchedSteps = new List<PortAwarePathStep>();
        var stitchedEdgeIds = new List<Guid>();
        var stitchedRouteMap = new Dictionary<Guid, string>();

        // Add root path steps up to and including the spur node
        for (int i = 0; i <= spurIndex && i < rootPath.Steps.Count; i++)
        {
            stitchedSteps.Add(rootPath.Steps[i]);
            if (rootPath.Steps[i].EdgeId.HasValue)
            {
                stitchedEdgeIds.Add(rootPath.Steps[i].EdgeId!.Value);
            }

            if (rootPath.Steps[i].RouteName != null)
            {
                // Route names are keyed by node, so a later step at the same node overwrites an
                // earlier one.
                stitchedRouteMap[rootPath.Steps[i].NodeId] = rootPath.Steps[i].RouteName!;
            }
        }

        // Add spur path steps, excluding the spur node itself (already in the root path)
        // But we need special handling for the transition from root to spur:
        // The root's spur node step has the ArrivalPort but no DeparturePort
        // The spur path's first step (spur node) has the DeparturePort but no ArrivalPort
        // We merge these to create a single step at the spur node

        // Update the last root step to carry the departure port from the spur path
        if (stitchedSteps.Count > 0 && spurPath.Steps.Count > 0)
        {
            // The spur node appears twice, as the last root step and the first spur step; merging
            // keeps the arrival port from the root and the departure port and route from the spur.
            var lastRootStep = stitchedSteps[^1];
            var firstSpurStep = spurPath.Steps[0];

            // Merge: keep root's ArrivalPort, take spur's DeparturePort and RouteName
            stitchedSteps[^1] = lastRootStep with
            {
                DeparturePort = firstSpurStep.DeparturePort,
                RouteName = firstSpurStep.RouteName,
            };

            // A null spur route leaves any route name the root recorded for this node in the map,
            // while the merged step itself carries null.
            if (firstSpurStep.RouteName != null)
            {
                stitchedRouteMap[lastRootStep.NodeId] = firstSpurStep.RouteName;
            }
        }

        // Add remaining spur steps (skip spur[0] which is the spur node already in root path)
        for (int i = spurPath.Steps.Count > 0 ? 1 : 0; i < spurPath.Steps.Count; i++)
        {
            stitchedSteps.Add(spurPath.Steps[i]);
            if (spurPath.Steps[i].EdgeId.HasValue)
            {
                stitchedEdgeIds.Add(spurPath.Steps[i].EdgeId!.Value);
            }

            if (spurPath.Steps[i].RouteName != null)
            {
                stitchedRouteMap[spurPath.Steps[i].NodeId] = spurPath.Steps[i].RouteName!;
            }
        }

        // Compute total cost
        var rootCost = ComputeRootCost(graph, rootPath, spurIndex);
        var totalCost = rootCost + spurPath.TotalCost;

        return PortAwarePathResult.Found(
            stitchedSteps,
            stitchedEdgeIds,
            stitchedRouteMap,
            totalCost);
    }

    /// <summary>
    /// Computes the cost of the root path portion (from source to spur node).
    /// </summary>
    private static double ComputeRootCost(TrackGraph graph, PortAwarePathResult rootPath, int spurIndex)
    {
        double cost = 0;
        // Only the first spurIndex edges lie before the spur node; e.g. spurIndex 2 sums edges 0
        // and 1.
        for (int i = 0; i < spurIndex && i < rootPath.EdgeIds.Count; i++)
        {
            if (i + 1 < rootPath.NodeIds.Count)
            {
                var fromNode = rootPath.NodeIds[i];
                var toNode = rootPath.NodeIds[i + 1];
                // Only the edge the path actually took counts, even when several edges join the
                // same pair.
                var edgesBetween = graph.GetEdgesBetween(fromNode, toNode).Where(e => e.Id == rootPath.EdgeIds[i]).ToList();
                if (edgesBetween.Count > 0)
                {
                    cost += edgesBetween[0].LengthMm ?? 1.0;
                }
                else
                {
                    // A root edge stored in the opposite direction is counted only if it is
                    // bidirectional; otherwise, like a missing length, it costs a fallback of 1.0.
                    var reverseEdges = graph.GetEdgesBetween(toNode, fromNode).Where(e => e.Id == rootPath.EdgeIds[i]).ToList();
                    if (reverseEdges.Count > 0 && reverseEdges[0].IsBidirectional)
                    {
                        cost += reverseEdges[0].LengthMm ?? 1.0;
                    }
                    else
                    {
                        cost += 1.0;
                    }
                }

                // The internal route taken at the node adds its cost, as it does in the search.
                cost += graph.GetNode(fromNode)?.InternalRoutes.FirstOrDefault(r => r.RouteName == rootPath.Steps[i].RouteName)?.CostMs ?? 0;
            }
        }

        return cost;
    }
}
