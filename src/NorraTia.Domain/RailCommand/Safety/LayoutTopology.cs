/*
 * Holds the track graph of nodes and edges, plus turnout route tables, signal placements and the
 * set of nodes with occupancy detectors, and answers lookups over them. The constructor builds two
 * indexes once: each edge listed under both of its end nodes, and each signal placement listed
 * under the block it protects. The node, edge and placement dictionaries are kept by reference,
 * but the indexes are never rebuilt, so edges or placements added later don't appear in adjacency
 * or per-block signal lookups.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.Safety;

public sealed class LayoutTopology
{
    private readonly Dictionary<Guid, TopologyNode> _nodes;
    private readonly Dictionary<Guid, TopologyEdge> _edges;
    private readonly Dictionary<Guid, TurnoutRouteTable> _turnoutRoutes;
    private readonly Dictionary<Guid, SignalPlacement> _signalPlacements;
    private readonly Dictionary<Guid, List<SignalPlacement>> _blockToSignals;
    private readonly Dictionary<Guid, List<TopologyEdge>> _nodeToEdges;
    private readonly HashSet<Guid> _detectorNodeIds;

    public LayoutTopology(
        Dictionary<Guid, TopologyNode> nodes,
        Dictionary<Guid, TopologyEdge> edges,
        Dictionary<Guid, TurnoutRouteTable>? turnoutRoutes = null,
        Dictionary<Guid, SignalPlacement>? signalPlacements = null,
        HashSet<Guid>? detectorNodeIds = null)
    {
        _nodes = nodes;
        _edges = edges;
        _turnoutRoutes = turnoutRoutes ?? new();
        _signalPlacements = signalPlacements ?? new();
        _detectorNodeIds = detectorNodeIds ?? new();

        _nodeToEdges = new();
        foreach (var e in _edges.Values)
        {
            // Each edge is indexed under both ends, so adjacency ignores direction; an edge whose
            // two ends are the same node is listed twice under it.
            if (!_nodeToEdges.ContainsKey(e.FromNodeId))
                _nodeToEdges[e.FromNodeId] = new();
            _nodeToEdges[e.FromNodeId].Add(e);

            if (!_nodeToEdges.ContainsKey(e.ToNodeId))
                _nodeToEdges[e.ToNodeId] = new();
            _nodeToEdges[e.ToNodeId].Add(e);
        }

        _blockToSignals = new();
        foreach (var sp in _signalPlacements.Values)
        {
            if (!_blockToSignals.ContainsKey(sp.ProtectedBlockId))
                _blockToSignals[sp.ProtectedBlockId] = new();
            _blockToSignals[sp.ProtectedBlockId].Add(sp);
        }
    }

    public IReadOnlyDictionary<Guid, TopologyNode> Nodes => _nodes;
    public IReadOnlyDictionary<Guid, TopologyEdge> Edges => _edges;
    public IReadOnlyDictionary<Guid, SignalPlacement> SignalPlacements => _signalPlacements;

    public IReadOnlyList<TopologyEdge> GetAdjacentEdges(Guid nodeId)
    {
        // Returns the internal list itself; a node with no edges gets an empty array rather than
        // null.
        return _nodeToEdges.TryGetValue(nodeId, out var edges) ? edges : Array.Empty<TopologyEdge>();
    }

    public Guid GetNextNodeInDirection(Guid edgeId, GraphDirection direction)
    {
        // Throws KeyNotFoundException for an unknown edge id. Forward yields the edge's to node,
        // and any other direction yields its from node.
        var edge = _edges[edgeId];
        return direction == GraphDirection.Forward ? edge.ToNodeId : edge.FromNodeId;
    }

    public Guid? GetTurnoutRoute(Guid turnoutNodeId, TurnoutPosition position)
    {
        // Null means the node has no route table; any position other than Normal yields the
        // diverging edge.
        if (!_turnoutRoutes.TryGetValue(turnoutNodeId, out var routes))
            return null;
        return position == TurnoutPosition.Normal ? routes.NormalEdgeId : routes.DivergingEdgeId;
    }

    public SignalPlacement? GetSignalForBlock(Guid blockNodeId)
    {
        // When several signals protect one block, only the first one indexed is returned;
        // GetSignalsForBlock returns all of them.
        return _blockToSignals.TryGetValue(blockNodeId, out var signals) ? signals.FirstOrDefault() : null;
    }

    public IReadOnlyList<SignalPlacement> GetSignalsForBlock(Guid blockNodeId)
    {
        return _blockToSignals.TryGetValue(blockNodeId, out var signals) ? signals : Array.Empty<SignalPlacement>();
    }

    public bool HasOccupancyDetector(Guid nodeId) => _detectorNodeIds.Contains(nodeId);
    public bool IsTurnout(Guid nodeId) => _nodes.TryGetValue(nodeId, out var n) && n.NodeType == TopologyNodeType.Turnout;

    /// <summary>
    /// Builds a new empty topology on each access.
    /// </summary>
    public static LayoutTopology Empty => new(new Dictionary<Guid, TopologyNode>(), new Dictionary<Guid, TopologyEdge>());
}
