namespace NorraTia.Domain.Topology.Algorithms;

/// <summary>
/// Dijkstra shortest path over a <see cref="TrackGraph"/>. An edge weighs its length in
/// millimetres, or 1.0 when the length is unknown; one-way edges are travelled source to target
/// only.
/// </summary>
public class DijkstraPathfinder : IRoutePathfinder
{
    public PathResult FindShortestPath(TrackGraph graph, Guid source, Guid destination) =>
        FindShortestPath(graph, source, destination, weightModifier: null);

    /// <summary>
    /// <paramref name="weightModifier"/> scales the weight of each edge by the id of the node it
    /// enters.
    /// </summary>
    public PathResult FindShortestPath(TrackGraph graph, Guid source, Guid destination, Func<Guid, double>? weightModifier) =>
        Search(graph, source, destination, null, null, weightModifier);

    /// <summary>
    /// Search that never enters <paramref name="forbiddenNodes"/> and never travels a (from, to)
    /// pair in <paramref name="forbiddenEdges"/>, with edge weights scaled as above.
    /// </summary>
    public PathResult FindShortestPath(
        TrackGraph graph,
        Guid source,
        Guid destination,
        ISet<Guid> forbiddenNodes,
        ISet<(Guid from, Guid to)> forbiddenEdges,
        Func<Guid, double>? weightModifier = null) =>
        Search(graph, source, destination, forbiddenNodes, forbiddenEdges, weightModifier);

    private static PathResult Search(
        TrackGraph graph,
        Guid source,
        Guid destination,
        ISet<Guid>? forbiddenNodes,
        ISet<(Guid from, Guid to)>? forbiddenEdges,
        Func<Guid, double>? weightModifier)
    {
        if (graph.GetNode(source) is null || graph.GetNode(destination) is null)
            return PathResult.NotFound();

        var adjacency = new Dictionary<Guid, List<(Guid to, double weight)>>();
        void Link(Guid from, Guid to, double weight)
        {
            if (forbiddenEdges?.Contains((from, to)) == true || forbiddenNodes?.Contains(to) == true)
                return;
            if (!adjacency.TryGetValue(from, out var list))
                adjacency[from] = list = [];
            list.Add((to, weight * (weightModifier?.Invoke(to) ?? 1.0)));
        }

        foreach (var edge in graph.Edges)
        {
            double weight = edge.LengthMm ?? 1.0;
            Link(edge.SourceNodeId, edge.TargetNodeId, weight);
            if (edge.IsBidirectional)
                Link(edge.TargetNodeId, edge.SourceNodeId, weight);
        }

        var distances = new Dictionary<Guid, double> { [source] = 0 };
        var previous = new Dictionary<Guid, Guid>();
        var queue = new PriorityQueue<Guid, double>();
        var done = new HashSet<Guid>();
        queue.Enqueue(source, 0);

        while (queue.TryDequeue(out var node, out var distance))
        {
            if (!done.Add(node))
                continue;
            if (node == destination)
                break;

            foreach (var (to, weight) in adjacency.GetValueOrDefault(node) ?? [])
            {
                double candidate = distance + weight;
                if (!done.Contains(to) && (!distances.TryGetValue(to, out var known) || candidate < known))
                {
                    distances[to] = candidate;
                    previous[to] = node;
                    queue.Enqueue(to, candidate);
                }
            }
        }

        if (!done.Contains(destination))
            return PathResult.NotFound();

        var path = new List<Guid> { destination };
        for (var at = destination; at != source; at = previous[at])
            path.Add(previous[at]);
        path.Reverse();
        return PathResult.Found(path, distances[destination]);
    }
}
