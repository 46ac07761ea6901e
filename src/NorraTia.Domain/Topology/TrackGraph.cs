namespace NorraTia.Domain.Topology;

/// <summary>
/// In-memory track graph of one layout: nodes joined by edges. A one-way edge is travelled from
/// its source to its target only; a bidirectional edge both ways.
/// </summary>
public class TrackGraph
{
    private readonly Dictionary<Guid, GraphNode> _nodes = new();
    private readonly List<GraphEdge> _edges = new();

    public Guid LayoutId { get; }

    public TrackGraph(Guid layoutId) => LayoutId = layoutId;

    /// <summary>Nodes in the order they were added.</summary>
    public IReadOnlyCollection<GraphNode> Nodes => _nodes.Values;
    public IReadOnlyList<GraphEdge> Edges => _edges;

    /// <summary>A node added again under the same id replaces the earlier one.</summary>
    public void AddNode(GraphNode node) => _nodes[node.Id] = node;

    public void AddEdge(GraphEdge edge) => _edges.Add(edge);

    public GraphNode? GetNode(Guid id) => _nodes.GetValueOrDefault(id);

    /// <summary>Edges running from <paramref name="from"/> to <paramref name="to"/>, as stored.</summary>
    public IReadOnlyList<GraphEdge> GetEdgesBetween(Guid from, Guid to) =>
        _edges.Where(e => e.SourceNodeId == from && e.TargetNodeId == to).ToList();

    /// <summary>Every edge touching the node, whatever its direction.</summary>
    public IEnumerable<GraphEdge> GetIncidentEdges(Guid nodeId) =>
        _edges.Where(e => e.SourceNodeId == nodeId || e.TargetNodeId == nodeId);

    /// <summary>Nodes a train can reach from <paramref name="nodeId"/> over one edge, each once.</summary>
    public IEnumerable<Guid> GetNeighbors(Guid nodeId)
    {
        var seen = new HashSet<Guid>();
        foreach (var edge in _edges)
        {
            if (edge.SourceNodeId == nodeId && seen.Add(edge.TargetNodeId))
                yield return edge.TargetNodeId;
            else if (edge.IsBidirectional && edge.TargetNodeId == nodeId && seen.Add(edge.SourceNodeId))
                yield return edge.SourceNodeId;
        }
    }
}
