using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.ConfigJson;
using NorraTia.Domain.Topology;

namespace NorraTia.Domain.RailCommand.Routing;

/// <summary>
/// Pure resolver that turns a <see cref="GraphPath"/> plus the layout graph into the
/// device-position set required to traverse that specific path.
///
/// Which state a device must take depends on which ports the path traverses. This
/// class encodes that rule over plain node/edge lookups, with no layout state.
///
/// Two device kinds are resolved from a path:
/// <list type="bullet">
/// <item><description>
/// Turnout — each edge on the path may carry one or more turnouts in its
/// <see cref="LayoutGraphEdge.ConfigJson"/> together with the state each turnout must take.
/// </description></item>
/// <item><description>
/// Crossing — a crossing appears on the path as a single node with two incident path
/// ports. The port pair is matched against the node's <see cref="RequiredCrossingRoute"/>
/// tags to find the route-conditioned state.
/// </description></item>
/// </list>
///
/// A device demanded in more than one state along the path yields a
/// <see cref="DevicePositionConflict"/>; the caller decides how to surface it.
/// </summary>
public static class RequiredDevicePositionsResolver
{
    /// <summary>
    /// Resolve required device positions for <paramref name="path"/> using the
    /// pre-fetched adjacency maps from the layout aggregate.
    /// </summary>
    /// <param name="path">The chosen <see cref="GraphPath"/> (from <see cref="Topology.Algorithms.PortAwareDijkstra"/>).</param>
    /// <param name="edgesById">Edge lookup keyed by id (from <c>layout.Edges</c>).</param>
    /// <param name="nodesById">Node lookup keyed by cell/node id (from <c>layout.Nodes</c>) for crossing tag reads.</param>
    public static RequiredDevicePositions ForPath(
        GraphPath path,
        IReadOnlyDictionary<Guid, LayoutGraphEdge> edgesById,
        IReadOnlyDictionary<Guid, LayoutGraphNode> nodesById)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(edgesById);
        ArgumentNullException.ThrowIfNull(nodesById);

        var byCell = new Dictionary<Guid, List<RequiredDevicePosition>>();

        // ── Turnout resolution: every edge carries zero or more turnout entries,
        // each naming a turnout cell and the state it must take.
        var edges = new List<LayoutGraphEdge>(path.EdgeIds.Count);
        // Only resolved edges are collected here, so the crossing pass below sees the same
        // filtered set.
        foreach (var eid in path.EdgeIds)
        {
            // Edge ids missing from the lookup are skipped silently, so a stale path yields fewer
            // required positions rather than an error.
            if (!edgesById.TryGetValue(eid, out var edge)) continue;
            edges.Add(edge);

            foreach (var entry in EdgeStateConfig.Read(edge.ConfigJson))
            {
                AddUnique(new RequiredDevicePosition(
                    entry.TurnoutCellId, RequiredDeviceKind.Turnout, entry.RequiredState));
            }
        }

        // ── Crossing resolution: collect the ports each node is entered or left by
        // along the path.
        var incidence = new Dictionary<Guid, HashSet<string>>();
        // Both ends of every edge are recorded, so an interior node collects the port it was
        // entered by and the port it was left by; end nodes of the path usually collect only one.
        foreach (var edge in edges)
        {
            // Edges without a port name contribute nothing to incidence, which can leave a
            // crossing with fewer than two ports and therefore unresolved.
            if (!string.IsNullOrEmpty(edge.SourcePortName))
                AddPort(incidence, edge.SourceNodeId, edge.SourcePortName);
            if (!string.IsNullOrEmpty(edge.TargetPortName))
                AddPort(incidence, edge.TargetNodeId, edge.TargetPortName);
        }

        foreach (var (nodeId, ports) in incidence)
        {
            if (!nodesById.TryGetValue(nodeId, out var node)) continue;

            var routes = CrossingStateConfig.Read(node.ConfigJson);
            // A node with no crossing tags is not a crossing, so it is skipped regardless of its
            // port count.
            if (routes.Count == 0) continue;

            // Exactly two incident path ports → the crossing path is
            // (port1 → cell → port2). Match each tag's FromPort/ToPort pair.
            if (ports.Count != 2) continue;

            // Set order is unspecified, but PortPairMatches accepts either orientation, so the
            // order of pair[0] and pair[1] does not matter.
            var pair = ports.ToList();
            foreach (var route in routes)
            {
                if (PortPairMatches(route.FromPort, route.ToPort, pair[0], pair[1]))
                {
                    AddUnique(new RequiredDevicePosition(
                        route.CrossingCellId, RequiredDeviceKind.Crossing,
                        route.RequiredState, route.RouteName));
                }
            }
        }

        // ── Conflict detection: a device demanded in more than one state on the
        // same cell is unsatisfiable.
        var conflicts = new List<DevicePositionConflict>();
        // Conflicts are grouped by cell only, so a turnout and a crossing entry on the same cell
        // with different states also count as a conflict. For example, states "Normal", "normal"
        // and "Reverse" give two distinct states and one conflict.
        foreach (var (cellId, positions) in byCell)
        {
            var states = positions.Select(d => d.RequiredState).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (states.Count > 1)
            {
                conflicts.Add(new DevicePositionConflict(
                    cellId,
                    states,
                    "Path requires this device in more than one position; the state-conditioned tags disagree along the path."));
            }
        }

        // Conflicting entries stay in the result as well; the caller gets every demanded state
        // alongside the conflict list.
        var all = new List<RequiredDevicePosition>();
        foreach (var kv in byCell) all.AddRange(kv.Value);

        return new RequiredDevicePositions(all, conflicts);

        void AddUnique(RequiredDevicePosition dp)
        {
            if (!byCell.TryGetValue(dp.CellId, out var list))
            {
                list = new List<RequiredDevicePosition>();
                byCell[dp.CellId] = list;
            }
            // De-dupe identical (Kind, State, Route) within a cell.
            if (!list.Any(x => x.Kind == dp.Kind
                && string.Equals(x.RequiredState, dp.RequiredState, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.InternalRoute, dp.InternalRoute, StringComparison.OrdinalIgnoreCase)))
            {
                list.Add(dp);
            }
        }
    }

    private static void AddPort(Dictionary<Guid, HashSet<string>> map, Guid nodeId, string port)
    {
        if (!map.TryGetValue(nodeId, out var set))
        {
            // Port names compare case-insensitively, so "A" and "a" on one node count as one port
            // and do not reach the two-port rule.
            set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            map[nodeId] = set;
        }
        set.Add(port);
    }

    private static bool PortPairMatches(string fromPort, string toPort, string p1, string p2) =>
        // A crossing arrived at on p1 and left on p2 (or arrived on p2, left on p1).
        (string.Equals(fromPort, p1, StringComparison.OrdinalIgnoreCase) &&
         string.Equals(toPort, p2, StringComparison.OrdinalIgnoreCase)) ||
        (string.Equals(fromPort, p2, StringComparison.OrdinalIgnoreCase) &&
         string.Equals(toPort, p1, StringComparison.OrdinalIgnoreCase));
}
