/*
 * Turns loaded graph nodes, edges, signal masts and hardware bindings into a LayoutTopology by
 * running five independent builders over the same inputs. Nodes and edges become dictionaries
 * keyed by id. Turnout nodes get a Normal/Reverse route table chosen from the track class of their
 * edges. Masts with a signal system are attached to the nearest block node, and node-targeted
 * bindings mark detector nodes. No builder reads another's output, so their order in Build does
 * not matter.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Safety;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Builds a `LayoutTopology` (nodes, edges, turnout route tables, signal placements
/// and detector nodes) from the loaded graph entities. Signal placements carry only
/// the signal system name and are attached to the nearest block node.
/// </summary>
public class LayoutTopologyBuilder : ILayoutTopologyBuilder
{
    public LayoutTopology Build(
        IReadOnlyList<LayoutGraphNode> nodes,
        IReadOnlyList<LayoutGraphEdge> edges,
        IReadOnlyList<LayoutSignalMast> signals,
        IReadOnlyList<HardwareBinding> bindings)
    {
        var topologyNodes = BuildNodes(nodes);
        var topologyEdges = BuildEdges(edges);
        var routeTables = BuildTurnoutRoutes(nodes, edges);
        var signalPlacements = BuildSignalPlacements(signals, nodes);
        var detectorNodeIds = BuildDetectorNodeIds(bindings);

        return new LayoutTopology(topologyNodes, topologyEdges, routeTables, signalPlacements, detectorNodeIds);
    }

    /// <summary>
    /// Keyed by entity id, so a repeated id keeps the last node seen; the graph node type is
    /// reduced to the coarser topology type by MapNodeType.
    /// </summary>
    private static Dictionary<Guid, TopologyNode> BuildNodes(IReadOnlyList<LayoutGraphNode> nodes)
    {
        var dictionary = new Dictionary<Guid, TopologyNode>();

        foreach (var node in nodes)
        {
            var type = MapNodeType(node.NodeType);
            dictionary[node.Id] = new TopologyNode(
                node.Id,
                type,
                node.Name);
        }

        return dictionary;
    }

    private static Dictionary<Guid, TopologyEdge> BuildEdges(IReadOnlyList<LayoutGraphEdge> edges)
    {
        var dictionary = new Dictionary<Guid, TopologyEdge>();

        foreach (var edge in edges)
        {
            dictionary[edge.Id] = new TopologyEdge(
                edge.Id,
                edge.SourceNodeId,
                edge.TargetNodeId);
        }

        return dictionary;
    }

    private static Dictionary<Guid, TurnoutRouteTable> BuildTurnoutRoutes(
        IReadOnlyList<LayoutGraphNode> nodes,
        IReadOnlyList<LayoutGraphEdge> edges)
    {
        var dictionary = new Dictionary<Guid, TurnoutRouteTable>();

        // Only TURNOUT nodes get route tables. An edge counts as connected whether the turnout is
        // its source or its target, and a turnout with fewer than two such edges gets no entry.
        foreach (var junction in nodes.Where(n => n.NodeType == GraphNodeType.TURNOUT))
        {
            var connected = edges
                .Where(e => e.SourceNodeId == junction.Id || e.TargetNodeId == junction.Id)
                .ToList();

            if (connected.Count < 2)
            {
                continue;
            }

            // v1.0 default: "Main" trackClass edge = Normal route, other = Reverse.
            // Without a Main edge the first connected edge is Normal; without a
            // Branch/Siding/Yard/Industry edge the first connected edge other than Normal is Reverse.
            var normal = connected.FirstOrDefault(e => e.TrackClass == "Main")
                         ?? connected[0];
            var reverse = connected.FirstOrDefault(e => e.TrackClass is "Branch" or "Siding" or "Yard" or "Industry")
                          ?? connected.FirstOrDefault(e => e.Id != normal.Id)
                          ?? normal;

            // A turnout whose two picks land on the same edge gets no table. Example: edges [A
            // Siding, B Siding] give normal = A (no Main, so connected[0]) and reverse = A (the
            // first Siding), so nothing is stored; edges [A Main, B Main] give normal = A and
            // reverse = B through the second fallback.
            if (normal.Id != reverse.Id)
            {
                dictionary[junction.Id] = new TurnoutRouteTable(normal.Id, reverse.Id);
            }
        }

        return dictionary;
    }

    private static Dictionary<Guid, SignalPlacement> BuildSignalPlacements(
        IReadOnlyList<LayoutSignalMast> signals,
        IReadOnlyList<LayoutGraphNode> nodes)
    {
        var dictionary = new Dictionary<Guid, SignalPlacement>();
        // Only NODE, SWITCH and END_NODE count as block nodes; when none exist, no mast receives a
        // placement.
        var blockNodes = nodes.Where(n => n.NodeType is GraphNodeType.NODE or GraphNodeType.SWITCH or GraphNodeType.END_NODE).ToList();

        foreach (var mast in signals)
        {
            if (string.IsNullOrWhiteSpace(mast.SignalSystem))
            {
                continue;
            }

            // Attach to the nearest block node by grid coordinates where available.
            var nearestBlock = FindNearestBlock(mast, blockNodes);

            if (nearestBlock is not null)
            {
                dictionary[mast.Id] = new SignalPlacement(
                    mast.Id,
                    nearestBlock.Id,
                    null,
                    mast.SignalSystem,
                    true,
                    false,
                    false,
                    false,
                    null);
            }
        }

        return dictionary;
    }

    private static LayoutGraphNode? FindNearestBlock(
        LayoutSignalMast mast,
        List<LayoutGraphNode> blockNodes)
    {
        if (blockNodes.Count == 0)
        {
            return null;
        }

        // Nearest block node by squared grid distance when the mast has coordinates.
        if (mast.X.HasValue && mast.Y.HasValue)
        {
            // Squared distance sorts the same way as true distance, so no square root is needed,
            // and because OrderBy is stable a tie goes to the earlier block node. Example: a mast
            // at (3,4) scores 25 against a node at (0,0) and 1 against one at (3,5), so the second
            // is chosen.
            return blockNodes
                .OrderBy(n =>
                {
                    var dx = (double)mast.X.Value - n.GridX;
                    var dy = (double)mast.Y.Value - n.GridY;
                    return (dx * dx) + (dy * dy);
                })
                .First();
        }

        // No placement data — attach to the first block node.
        return blockNodes.First();
    }

    /// <summary>
    /// Only bindings whose target is a NODE are counted, their TargetElementId is added as-is, and
    /// repeated ids collapse in the set.
    /// </summary>
    private static HashSet<Guid> BuildDetectorNodeIds(IReadOnlyList<HardwareBinding> bindings)
    {
        var ids = new HashSet<Guid>();
        foreach (var binding in bindings)
        {
            if (binding.TargetType == HardwareBindingTarget.NODE)
            {
                ids.Add(binding.TargetElementId);
            }
        }

        return ids;
    }

    /// <summary>
    /// END_NODE alone becomes BufferStop, CROSSING and DIAMOND become Crossing, and every other
    /// type, listed or not (for example BUMPER_STOP or POINT), becomes Junction.
    /// </summary>
    private static TopologyNodeType MapNodeType(GraphNodeType graphType)
    {
        return graphType switch
        {
            GraphNodeType.NODE => TopologyNodeType.Junction,
            GraphNodeType.SWITCH => TopologyNodeType.Junction,
            GraphNodeType.TRIANGLE => TopologyNodeType.Junction,
            GraphNodeType.TURNOUT => TopologyNodeType.Turnout,
            GraphNodeType.CIRCLE => TopologyNodeType.Junction,
            GraphNodeType.WYE => TopologyNodeType.Junction,
            GraphNodeType.LEVEL_XING => TopologyNodeType.Junction,
            GraphNodeType.END_NODE => TopologyNodeType.BufferStop,
            GraphNodeType.CROSSING => TopologyNodeType.Crossing,
            GraphNodeType.DIAMOND => TopologyNodeType.Crossing,
            _ => TopologyNodeType.Junction
        };
    }
}
