using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Economy;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Economy;

/// <summary>
/// Pure (no-I/O) least-cost multi-modal shortest-path solver over a pre-materialized
/// EconomyRoutingGraphDto subgraph.
///
/// Search space: (NodeId, EconomyMode). A node's starting modes are every distinct mode
/// with an outbound graph edge or an outbound transfer arc. An edge is only followed in
/// its own mode; a declared transfer arc switches mode at the same node.
///
/// Weight: an edge costs DistanceKm + TypicalTransitHours × HourWeight; a transfer arc
/// costs TransitHours × HourWeight. The calculator returns distance/transit-hours/mode
/// per leg only, never a monetary figure.
/// </summary>
public sealed class EconomyRouteCalculator : IEconomyRouteCalculator
{
    // Multiplier applied to transit hours when they are added to a leg's cost.
    private static readonly decimal HourWeight = 10m;

    public IReadOnlyList<RouteSegment> CalculateRoute(Guid originNodeId, Guid destinationNodeId,
        EconomyRoutingGraphDto subgraph)
    {
        ArgumentNullException.ThrowIfNull(subgraph);
        // Origin equal to destination yields zero segments, not a null or a failure.
        if (originNodeId == destinationNodeId)
            return Array.Empty<RouteSegment>();

        var edgesByFrom = subgraph.Edges
            .GroupBy(e => e.FromNodeId)
            .ToDictionary(g => g.Key, g => g.ToList());
        var arcsByNode = subgraph.TransferArcs
            .GroupBy(a => a.NodeId)
            .ToDictionary(g => g.Key, g => g.ToList());

        // An origin with no parseable outbound mode cannot start a route, so the result is empty
        // rather than an error.
        var originModes = ModesAt(originNodeId, edgesByFrom, arcsByNode);
        if (originModes.Count == 0)
            return Array.Empty<RouteSegment>();

        var dist = new Dictionary<NodeMode, decimal>();
        var parent = new Dictionary<NodeMode, Step>();
        var done = new HashSet<NodeMode>();
        var frontier = new PriorityQueue<NodeMode, decimal>();

        foreach (var mode in originModes)
        {
            var node = new NodeMode(originNodeId, mode);
            dist[node] = 0m;
            frontier.Enqueue(node, 0m);
        }

        // PriorityQueue<NodeMode, decimal> is a min-heap with no decrease-key API — the
        // standard lazy-deletion Dijkstra idiom (skip a stale entry when popped, since a
        // shorter path to the same state was already finalized via another, cheaper
        // enqueue) preserves correctness without needing decrease-key.
        NodeMode? finalTarget = null;
        while (frontier.TryDequeue(out var current, out var priority))
        {
            // A state can be queued more than once. Only its first pop carries its final cost, so
            // later pops are skipped.
            if (!done.Add(current))
                continue;

            // Stopping at the first popped state on the destination node is exact, because
            // Dijkstra pops states in nondecreasing cost order. The route may end in any mode.
            if (current.NodeId == destinationNodeId)
            {
                finalTarget = current;
                break;
            }

            if (edgesByFrom.TryGetValue(current.NodeId, out var outEdges))
            {
                foreach (var edge in outEdges)
                {
                    // Edges whose mode string does not parse, or whose mode differs from the
                    // current state, are ignored. A mode change happens only through a transfer
                    // arc.
                    if (!ParseMode(edge.Mode, out var edgeMode) || edgeMode != current.Mode)
                        continue;
                    var next = new NodeMode(edge.ToNodeId, edgeMode);
                    if (done.Contains(next))
                        continue;
                    // With distance 120 km and 3 transit hours, the weight is 120 + 3 × 10 = 150.
                    var weight = edge.DistanceKm + (edge.TypicalTransitHours * HourWeight);
                    var candidate = priority + weight;
                    Relax(current, next, candidate, new Step(current, edge.FromNodeId, edge.ToNodeId, edgeMode,
                        edge.DistanceKm, edge.TypicalTransitHours, false), dist, parent, frontier);
                }
            }

            if (arcsByNode.TryGetValue(current.NodeId, out var arcs))
            {
                foreach (var arc in arcs)
                {
                    if (!ParseMode(arc.FromMode, out var fromMode) || fromMode != current.Mode)
                        continue;
                    // An arc whose target mode cannot be parsed is dropped silently.
                    if (!ParseMode(arc.ToMode, out var toMode))
                        continue;
                    var next = new NodeMode(current.NodeId, toMode);
                    if (done.Contains(next))
                        continue;
                    // A transfer arc stays at the same node, so it has no distance; only
                    // its transit hours count toward the cost.
                    var candidate = priority + (arc.TransitHours * HourWeight);
                    Relax(current, next, candidate, new Step(current, current.NodeId, current.NodeId, toMode,
                        0m, arc.TransitHours, true), dist, parent, frontier);
                }
            }
        }

        // The queue emptied without reaching the destination in any mode, so it is unreachable.
        if (finalTarget is null)
            return Array.Empty<RouteSegment>();

        var segments = new List<RouteSegment>();
        var walk = finalTarget.Value;
        // Origin states have no parent entry, so the walk ends at the origin. The segments are
        // collected destination-first and reversed afterwards.
        while (parent.TryGetValue(walk, out var step))
        {
            segments.Add(new RouteSegment(step.FromNodeId, step.ToNodeId, step.Mode,
                step.DistanceKm, step.TransitHours, step.IsTransferArc));
            walk = step.Previous;
        }
        segments.Reverse();
        return segments;
    }

    private static void Relax(NodeMode current, NodeMode next, decimal candidateCost, Step step,
        Dictionary<NodeMode, decimal> dist, Dictionary<NodeMode, Step> parent,
        PriorityQueue<NodeMode, decimal> frontier)
    {
        // Ties keep the first path found, since an equal cost does not replace the parent. This
        // makes the result depend on edge order.
        if (dist.TryGetValue(next, out var existing) && existing <= candidateCost)
            return;
        dist[next] = candidateCost;
        parent[next] = step;
        frontier.Enqueue(next, candidateCost);
    }

    private static List<EconomyMode> ModesAt(Guid nodeId,
        Dictionary<Guid, List<EconomyGraphEdgeDto>> edgesByFrom,
        Dictionary<Guid, List<EconomyGraphTransferArcDto>> arcsByNode)
    {
        var modes = new HashSet<EconomyMode>();
        if (edgesByFrom.TryGetValue(nodeId, out var edges))
        {
            foreach (var e in edges)
                if (ParseMode(e.Mode, out var m)) modes.Add(m);
        }
        if (arcsByNode.TryGetValue(nodeId, out var arcs))
        {
            foreach (var a in arcs)
                if (ParseMode(a.FromMode, out var m)) modes.Add(m);
        }
        return modes.ToList();
    }

    private static bool ParseMode(string value, out EconomyMode mode)
        => Enum.TryParse(value, ignoreCase: true, out mode);

    // (node, mode) state — a record struct gives structural equality for the
    // Dictionary/HashSet/PriorityQueue lookups.
    private readonly record struct NodeMode(Guid NodeId, EconomyMode Mode);

    private readonly record struct Step(NodeMode Previous, Guid FromNodeId, Guid ToNodeId,
        EconomyMode Mode, decimal DistanceKm, decimal TransitHours, bool IsTransferArc);
}
