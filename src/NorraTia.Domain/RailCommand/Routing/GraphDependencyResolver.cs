using NorraTia.Domain.Topology;

namespace NorraTia.Domain.RailCommand.Routing;

/// <summary>
/// Minimaler Rerouting-Scope. Die abhaengige Menge ist nicht global, sondern der Teil des
/// Graphen, der vorwaerts oder rueckwaerts mit dem invalidierten Startpunkt zusammenhaengt.
/// </summary>
public static class GraphDependencyResolver
{
    /// <summary>Minimale abhaengige Menge eines ungueltig gewordenen Knotens (als Startpunkt).</summary>
    public static GraphDependents GetDependents(TrackGraph graph, Guid startNodeId)
    {
        // The start node is seeded in both sweeps so it lands in the node set; it is removed
        // afterwards because the caller already knows it is invalid.
        var (nodes, edges) = Sweep(graph, [startNodeId]);
        nodes.Remove(startNodeId);
        return new GraphDependents(nodes.ToList(), edges.ToList());
    }

    /// <summary>Minimale abhaengige Menge einer Kante: abhaengige Menge beider Endpunkte plus die Kante selbst.</summary>
    public static GraphDependents GetDependentsOfEdge(TrackGraph graph, Guid edgeId)
    {
        // An unknown edge id yields an empty result rather than an exception.
        var edge = graph.Edges.FirstOrDefault(e => e.Id == edgeId);
        if (edge is null)
        {
            return GraphDependents.Empty;
        }

        // Unlike the node case, both endpoints stay in the result, since they border the invalid
        // edge and must be rerouted too.
        var (nodes, edges) = Sweep(graph, [edge.SourceNodeId, edge.TargetNodeId]);
        // Added explicitly because the sweep only collects edges leaving a reached node, and the
        // edge itself may not be traversed, e.g. when it is not in the graph's adjacency at all.
        edges.Add(edgeId);
        return new GraphDependents(nodes.ToList(), edges.ToList());
    }

    /// <summary>
    /// BFS ueber die gerichteten (bei bidirektionalen Kanten beidseitigen) Teilgraphen.
    /// Zwei Sweeps: Vorwaerts- und Rueckwaertskanten zusammen ergeben alle von der Saat aus
    /// erreichbaren Knoten und alle dabei durchlaufenen Kanten.
    /// </summary>
    private static (HashSet<Guid> Nodes, HashSet<Guid> Edges) Sweep(TrackGraph graph, IReadOnlyList<Guid> seeds)
    {
        var forward = new Dictionary<Guid, List<(Guid Node, Guid Edge)>>();
        var backward = new Dictionary<Guid, List<(Guid Node, Guid Edge)>>();
        foreach (var edge in graph.Edges)
        {
            Link(forward, edge.SourceNodeId, edge.TargetNodeId, edge.Id);
            // The backward map reverses every edge so the second sweep finds upstream nodes; a
            // bidirectional edge is linked both ways in each map.
            Link(backward, edge.TargetNodeId, edge.SourceNodeId, edge.Id);
            if (edge.IsBidirectional)
            {
                Link(forward, edge.TargetNodeId, edge.SourceNodeId, edge.Id);
                Link(backward, edge.SourceNodeId, edge.TargetNodeId, edge.Id);
            }
        }

        var nodes = new HashSet<Guid>();
        var edges = new HashSet<Guid>();
        foreach (var map in new[] { forward, backward })
        {
            // The visited set is reset per direction, so a node reached forward can still expand
            // backward; the shared result sets merge both sweeps.
            var visited = new HashSet<Guid>(seeds);
            var queue = new Queue<Guid>(seeds);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                // Seeds are added here even when they have no outgoing entry, so an isolated seed
                // still appears in the result.
                nodes.Add(node);
                if (!map.TryGetValue(node, out var adjacent))
                {
                    continue;
                }

                foreach (var (next, edge) in adjacent)
                {
                    // Every scanned edge is recorded even when its target was already visited, so
                    // edges closing cycles are included.
                    edges.Add(edge);
                    if (visited.Add(next))
                    {
                        queue.Enqueue(next);
                    }
                }
            }
        }

        return (nodes, edges);
    }

    private static void Link(Dictionary<Guid, List<(Guid Node, Guid Edge)>> map, Guid from, Guid to, Guid edgeId)
    {
        if (!map.TryGetValue(from, out var list))
        {
            list = [];
            map[from] = list;
        }

        list.Add((to, edgeId));
    }
}
