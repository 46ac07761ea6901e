/*
 * Finds a fewest-hops route between two blocks of a track graph with a breadth-first search,
 * treating every edge as traversable in both directions. FindPath builds an adjacency list and
 * searches, recording for each node the parent and edge it was reached by. BuildResult then walks
 * those parents back from the end, producing the node path plus a step for each junction on it
 * with the point state needed there.
 */
using NorraTia.Application.Services.RailCommand;

namespace NorraTia.Infrastructure.Services.RailCommand;

public sealed class RoutePathfindingService : IRoutePathfindingService
{
    public RoutePathResult FindPath(Guid startBlockNodeId, Guid endBlockNodeId, IReadOnlyList<PathfindingNode> nodes, IReadOnlyList<PathfindingEdge> edges)
    {
        // Identical start and end is rejected as a failure rather than returned as a one-node
        // path.
        if (startBlockNodeId == endBlockNodeId)
            return new RoutePathResult { Success = false, ErrorMessage = "Start and end blocks are the same" };

        var adjacency = new Dictionary<Guid, List<(Guid nodeId, PathfindingEdge edge)>>();
        foreach (var node in nodes)
            adjacency[node.Id] = [];

        foreach (var edge in edges)
        {
            // Edges with an endpoint outside the node list are skipped, and each kept edge is
            // added at both ends. If start or end is missing from the nodes, the search reaches
            // nothing and reports no path.
            if (!adjacency.ContainsKey(edge.SourceNodeId) || !adjacency.ContainsKey(edge.TargetNodeId))
                continue;
            adjacency[edge.SourceNodeId].Add((edge.TargetNodeId, edge));
            adjacency[edge.TargetNodeId].Add((edge.SourceNodeId, edge));
        }

        var visited = new HashSet<Guid>();
        var parent = new Dictionary<Guid, (Guid nodeId, PathfindingEdge edge)>();
        var queue = new Queue<Guid>();

        queue.Enqueue(startBlockNodeId);
        // Nodes are marked visited when queued, not when dequeued, so each node keeps the parent
        // from its first discovery, which is at its fewest hop count.
        visited.Add(startBlockNodeId);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // Checked on dequeue, and breadth-first order dequeues by hop count, so the first
            // arrival is a fewest-hop path; every edge counts as one hop.
            if (current == endBlockNodeId)
                return BuildResult(startBlockNodeId, endBlockNodeId, parent, nodes);

            if (!adjacency.TryGetValue(current, out var neighbors)) continue;

            foreach (var (neighborId, edge) in neighbors)
            {
                if (visited.Contains(neighborId)) continue;
                visited.Add(neighborId);
                parent[neighborId] = (current, edge);
                queue.Enqueue(neighborId);
            }
        }

        return new RoutePathResult { Success = false, ErrorMessage = "No path found between the specified blocks" };
    }

    private static RoutePathResult BuildResult(Guid startId, Guid endId, Dictionary<Guid, (Guid nodeId, PathfindingEdge edge)> parent, IReadOnlyList<PathfindingNode> nodes)
    {
        var nodeLookup = nodes.ToDictionary(n => n.Id);
        var pathNodeIds = new List<Guid>();
        var steps = new List<RoutePathStep>();

        // Walks parents from the end back to the start. Example: for A–J–B with J a junction, the
        // loop visits B, then J, recording a step from the A–J edge, and stops at A, which is
        // appended after the loop.
        var current = endId;
        while (current != startId)
        {
            pathNodeIds.Add(current);
            if (!parent.TryGetValue(current, out var parentInfo)) break;

            var node = nodeLookup.GetValueOrDefault(current);
            // Steps are recorded for junctions on the path including the end node, but never for
            // the start node, since the loop stops before handling it.
            if (node != null && node.NodeType == "Junction")
            {
                var edge = parentInfo.edge;
                // Picks the port on the junction's own side of the edge it was entered from: the
                // source port if the edge runs J→A, the target port if it runs A→J.
                var entryPort = edge.SourceNodeId == current ? edge.SourcePort : edge.TargetPort;
                var requiredState = DetermineRequiredState(entryPort, node);

                steps.Add(new RoutePathStep
                {
                    NodeId = current,
                    NodeType = node.NodeType,
                    RequiredState = requiredState,
                    EntryPort = entryPort
                });
            }

            current = parentInfo.nodeId;
        }

        pathNodeIds.Add(startId);
        // Both lists were built from end to start and are reversed into travel order.
        pathNodeIds.Reverse();
        steps.Reverse();

        return new RoutePathResult
        {
            Success = true,
            PathNodeIds = pathNodeIds,
            Steps = steps
        };
    }

    private static string DetermineRequiredState(string port, PathfindingNode node)
    {
        // A null or empty port means Straight. Otherwise a case-insensitive keyword match decides,
        // so "DivergeLeft" gives Thrown and "Main" gives Straight.
        if (string.IsNullOrEmpty(port)) return "Straight";

        var portLower = port.ToLowerInvariant();
        if (portLower.Contains("diverge") || portLower.Contains("branch") ||
            portLower.Contains("left") || portLower.Contains("right") ||
            portLower.Contains("thrown") || portLower.Contains("reverse"))
            return "Thrown";

        return "Straight";
    }
}
