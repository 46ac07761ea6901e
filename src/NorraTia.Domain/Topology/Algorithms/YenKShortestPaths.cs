namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// Yen's K-Shortest Paths algorithm for finding K shortest paths between
/// a source and destination in a weighted directed graph.
///
/// Algorithm:
/// 1. Find the shortest path (Dijkstra).
/// 2. Iteratively find K-1 more paths by "spurring" from the previous path:
///    - For each node on the previous path (except the last), temporarily block
///      all edges already used by previous paths from that node.
///    - Find the shortest path from the spur node to the destination.
///    - Combine the root path (source to spur) with the spur path (spur to destination).
/// </summary>
public class YenKShortestPaths
{
    /// <summary>
    /// One pathfinder instance is reused for every search in this object.
    /// </summary>
    private readonly DijkstraPathfinder _dijkstra = new();

    /// <summary>
    /// Finds the K shortest paths from source to destination.
    /// </summary>
    /// <param name="graph">The track graph.</param>
    /// <param name="source">Source node ID.</param>
    /// <param name="destination">Destination node ID.</param>
    /// <param name="k">Number of paths to find.</param>
    /// <param name="weightModifier">Optional function to modify edge weights for preference filtering.</param>
    /// <returns>List of path results, sorted by cost (shortest first).</returns>
    public IReadOnlyList<PathResult> FindKShortestPaths(
        TrackGraph graph,
        Guid source,
        Guid destination,
        int k,
        Func<Guid, double>? weightModifier = null)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(k, 1, nameof(k));

        var result = new List<PathResult>();
        var candidates = new SortedSet<(double cost, int seq, PathResult path)>(
            Comparer<(double cost, int seq, PathResult path)>.Create((a, b) =>
            {
                var costCompare = a.cost.CompareTo(b.cost);
                if (costCompare != 0) return costCompare;
                return a.seq.CompareTo(b.seq); // Break ties by insertion order
            }));
        var seq = 0;

        // Find the 1-shortest path (Dijkstra)
        var shortestPath = _dijkstra.FindShortestPath(graph, source, destination, weightModifier);

        if (!shortestPath.IsFound)
        {
            return result;
        }

        result.Add(shortestPath);

        for (int i = 1; i < k; i++)
        {
            var previousPath = result[i - 1];

            // The destination is excluded as a spur node because no edge leaves it on this path.
            for (int j = 0; j < previousPath.Nodes.Count - 1; j++)
            {
                var spurNode = previousPath.Nodes[j];
                var rootPath = previousPath.Nodes.Take(j + 1).ToList();

                // Temporarily remove edges used by found paths that share the same root
                var forbiddenEdgePairs = new HashSet<(Guid from, Guid to)>(); // Edge pairs (from->to) to block
                foreach (var p in result)
                {
                    // Paths must match the whole root prefix, not just the spur node, before their
                    // next edge is blocked.
                    if (p.Nodes.Count > j + 1 && p.Nodes.Take(j + 1).SequenceEqual(rootPath))
                    {
                        forbiddenEdgePairs.Add((p.Nodes[j], p.Nodes[j + 1]));
                    }
                }

                // Forbidden nodes: nodes on the root path (except spur node) should not be visited by the spur path
                var forbiddenNodes = new HashSet<Guid>(rootPath.Where(n => n != spurNode));
                
                // Find shortest path from spur node to destination
                var spurShortest = _dijkstra.FindShortestPath(
                    graph, spurNode, destination, forbiddenNodes, forbiddenEdgePairs, weightModifier);

                if (!spurShortest.IsFound)
                    continue;

                // Total path: root path (ordered by depth) + spur path
                // Exclude the last node of root (spur node) to avoid duplication
                var totalPathNodes = rootPath
                    .Take(rootPath.Count - 1)
                    .Concat(spurShortest.Nodes)
                    .ToList();

                // The root weight is recomputed with the same weight modifier the spur search
                // applies, so both parts of the cost are on one scale.
                var totalWeight = ComputeRootWeight(graph, rootPath, weightModifier) + spurShortest.TotalWeight;
                var totalPathEdges = PathResult.Found(totalPathNodes, totalWeight);

                // Check for duplicate paths
                if (result.Any(p => p.Nodes.SequenceEqual(totalPathNodes)))
                    continue;

                // Only add if not already in candidates
                if (candidates.Any(c => c.path.Nodes.SequenceEqual(totalPathNodes)))
                    continue;

                // Duplicates are filtered before insertion since the set only rejects equal cost
                // and sequence, never equal paths.
                candidates.Add((totalWeight, seq++, totalPathEdges));
            }

            // If no more candidates, break early
            if (candidates.Count == 0)
                break;

            // Select the shortest candidate
            var next = candidates.Min;
            candidates.Remove(next);
            result.Add(next.path);
        }

        return result;
    }

    /// <summary>
    /// Computes the weight of the root path portion.
    /// </summary>
    private static double ComputeRootWeight(TrackGraph graph, List<Guid> rootPath, Func<Guid, double>? weightModifier)
    {
        double weight = 0;
        for (int i = 0; i < rootPath.Count - 1; i++)
        {
            // Scaled by the node the step enters, as the pathfinder does.
            var scale = weightModifier?.Invoke(rootPath[i + 1]) ?? 1.0;
            var edgesBetween = graph.GetEdgesBetween(rootPath[i], rootPath[i + 1]);
            if (edgesBetween.Count > 0)
            {
                // With parallel edges the first returned edge's length is taken; a missing length
                // counts as 1.0.
                weight += (edgesBetween[0].LengthMm ?? 1.0) * scale;
            }
            else
            {
                var reverseEdges = graph.GetEdgesBetween(rootPath[i + 1], rootPath[i]);
                if (reverseEdges.Count > 0 && reverseEdges[0].IsBidirectional)
                {
                    weight += (reverseEdges[0].LengthMm ?? 1.0) * scale;
                }
                else
                {
                    // No usable edge in either direction still adds 1.0 so the root is never
                    // weightless.
                    weight += 1.0 * scale;
                }
            }
        }

        return weight;
    }
}
