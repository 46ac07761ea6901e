using System.Text.Json;
using System.Text.Json.Serialization;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.ConfigJson;

namespace NorraTia.Domain.RailCommand.Routing;

/// <summary>
/// The ADR-0207 single-source guardrail. Walks a compiled layout graph and reports cells whose
/// cascade/ports are inconsistent — i.e. a turnout leg or slip route that is NOT
/// conditioned. An unconditioned leg's <c>RequiredTurnoutStates</c> is empty, so it would be
/// let through unconditionally unless explicitly reported.
///
/// Static and side-effect free. Findings let the design surface
/// "port not conditioned by the adjacent turnout — re-derive" instead of drifting.
/// </summary>
public static class GraphConditioningValidator
{
    // Lenient, case-insensitive options for reading the ports/internal-routes JSON snapshots.
    private static readonly JsonSerializerOptions RouteJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Validate a compiled graph; returns every ADR-0207 finding (empty report == clean).</summary>
    public static GraphValidationReport Validate(
        IReadOnlyList<LayoutGraphNode> nodes,
        IReadOnlyList<LayoutGraphEdge> edges)
    {
        ArgumentNullException.ThrowIfNull(nodes);
        ArgumentNullException.ThrowIfNull(edges);

        var findings = new List<GraphValidationFinding>();
        // Duplicate ids keep the first node in input order, so a later duplicate is never looked
        // up by edges and never reported as a turnout leg.
        var nodesById = nodes
            .GroupBy(n => n.Id)            // guard against accidental duplicate ids in input
            .ToDictionary(g => g.Key, g => g.First());

        // Both ends of every edge are checked, because either end may sit on a junction port; an
        // edge joining two junctions can yield two findings.
        foreach (var edge in edges)
        {
            // An edge whose end id is absent from the node list is skipped here without a finding.
            CheckTurnoutLeg(edge, edge.SourceNodeId, edge.SourcePortName, nodesById, findings);
            CheckTurnoutLeg(edge, edge.TargetNodeId, edge.TargetPortName, nodesById, findings);
        }

        // Every node is visited, duplicates included, so a duplicated crossing or reversing cell
        // can be reported more than once.
        foreach (var node in nodes)
        {
            if (node.NodeType == GraphNodeType.Crossing)
            {
                CheckCrossingNode(node, findings);
            }
            CheckReversingConfig(node, findings);
        }

        return new GraphValidationReport(findings);
    }

    /// <summary>
    /// ADR-0201 reversing-legality hygiene.
    /// (1) the cell's <c>canReverse</c> config is present but not a boolean
    /// (<see cref="NodeReversingConfig.Read"/> returns null) — report it instead of silently ignoring it;
    /// (2) an authored <c>reversePorts</c> set names a port the cell doesn't have.
    /// </summary>
    private static void CheckReversingConfig(
        LayoutGraphNode node,
        List<GraphValidationFinding> findings)
    {
        // This is a cheap text pre-check: a config with no "canReverse" text is never parsed, so
        // it yields no reversing finding even if it is otherwise malformed.
        if (string.IsNullOrWhiteSpace(node.ConfigJson)
            || !node.ConfigJson.Contains("canReverse", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var reversing = NodeReversingConfig.Read(node.ConfigJson);
        // Null here means the key text is present but not a usable boolean, which is reported
        // rather than treated as no restriction.
        if (reversing is null)
        {
            findings.Add(new GraphValidationFinding(
                GraphValidationCategory.MalformedReversingConfig,
                GraphValidationSeverity.Warning,
                node.Id,
                null,
                $"Node '{node.Name}' carries a canReverse key that is not a boolean — the authored " +
                "reversing legality is ignored (ADR-0201). Fix the cell's config and re-derive."));
            return;
        }

        // An empty reversePorts set means no restriction, so there is nothing to match against the
        // ports.
        if (reversing.ReversePorts.Count == 0)
        {
            return;
        }

        // If the ports JSON is missing or unreadable this list is empty, so every named reverse
        // port is reported as unknown.
        var portNames = ParsePortNames(node.PortsJson);
        var unknown = reversing.ReversePorts
            .Where(p => !portNames.Contains(p, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (unknown.Count > 0)
        {
            findings.Add(new GraphValidationFinding(
                GraphValidationCategory.MalformedReversingConfig,
                GraphValidationSeverity.Warning,
                node.Id,
                null,
                $"Node '{node.Name}' restricts reversing to port(s) it does not have: " +
                $"{string.Join(", ", unknown)} (ADR-0201 reversePorts). Fix the cell's config and re-derive."));
        }
    }

    /// <summary>Port names from a node's <c>ports</c> JSON snapshot; tolerant of missing/garbage JSON.</summary>
    private static List<string> ParsePortNames(string? portsJson)
    {
        if (string.IsNullOrWhiteSpace(portsJson))
        {
            // Missing or unreadable ports JSON gives an empty list instead of throwing, so one bad
            // snapshot never aborts the whole validation.
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<Topology.RSPPort>>(portsJson, RouteJsonOptions)
                       ?.Select(p => p.Name)
                       .ToList()
                   ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static void CheckTurnoutLeg(
        LayoutGraphEdge edge,
        Guid nodeId,
        string port,
        IReadOnlyDictionary<Guid, LayoutGraphNode> nodesById,
        List<GraphValidationFinding> findings)
    {
        // Only junction nodes have turnout legs; unknown ids and other node types are left alone.
        if (!nodesById.TryGetValue(nodeId, out var node)
            || node.NodeType != GraphNodeType.Junction)
        {
            return; // not a turnout leg
        }

        // The Trunk end is shared by every alignment, so it needs no state condition; only the
        // diverging legs are checked.
        if (string.IsNullOrEmpty(port) || string.Equals(port, "Trunk", StringComparison.OrdinalIgnoreCase))
        {
            return; // not a turnout leg (trailing Trunk end or unset port)
        }

        var states = EdgeStateConfig.Read(edge.ConfigJson);
        // A leg counts as conditioned when any required-state entry on the edge names the same
        // port, compared without case.
        var conditioned = states.Any(s => string.Equals(s.Port, port, StringComparison.OrdinalIgnoreCase));

        if (!conditioned)
        {
            findings.Add(new GraphValidationFinding(
                GraphValidationCategory.UnconditionedTurnoutLeg,
                GraphValidationSeverity.Warning,
                node.Id,
                edge.Id,
                $"Turnout '{node.Name}' leg via port '{port}' is not state-conditioned (no requiredTurnoutStates entry on its edge). " +
                "Re-derive the graph (ADR-0208) so routing/signaling/CTC can set this turnout."));
        }
    }

    /// <summary>
    /// ADR-0208 crossing/slip hygiene. Each slip route must be tagged with its required state
    /// (<see cref="CrossingRequiredState"/>); an untagged or partially tagged slip is reported.
    /// A fixed crossing has no movable element to condition (guardrail #2), so any tags on it are reported.
    /// </summary>
    private static void CheckCrossingNode(
        LayoutGraphNode node,
        List<GraphValidationFinding> findings)
    {
        // A crossing with no readable internal routes gives no finding at all, whatever its config
        // carries.
        var routeNames = ParseRouteNames(node.InternalRoutesJson);
        if (routeNames.Count == 0)
        {
            return;
        }

        // Tagged route names go into a case-insensitive set, so duplicate tags and case
        // differences count once.
        var taggedNames = CrossingStateConfig.Read(node.ConfigJson)
            .Select(r => r.RouteName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // A fixed crossing must carry no tags, so any tag is an Error; a fixed crossing with no
        // tags is fine.
        if (!CrossingRequiredState.IsSlipNode(routeNames))
        {
            if (taggedNames.Count > 0)
            {
                findings.Add(new GraphValidationFinding(
                    GraphValidationCategory.OverConditionedFixedCrossing,
                    GraphValidationSeverity.Error,
                    node.Id,
                    null,
                    $"Fixed crossing '{node.Name}' carries {taggedNames.Count} requiredCrossingRoutes but has no movable element; " +
                    "it must be unconditioned (guardrail #2). Re-derive the graph."));
            }

            return;
        }

        // A slip with no tags at all is reported as a Warning and returns early, so it is never
        // reported as partially conditioned too.
        if (taggedNames.Count == 0)
        {
            findings.Add(new GraphValidationFinding(
                GraphValidationCategory.UnconditionedSlip,
                GraphValidationSeverity.Warning,
                node.Id,
                null,
                $"Slip '{node.Name}' has {routeNames.Count} internal route(s) but none are state-conditioned. " +
                "Re-derive the graph (ADR-0208) so its alignment can be set and conflict-locked."));
            return;
        }

        // Tags that name no existing route are not reported here; only routes lacking a tag count
        // as missing.
        var missing = routeNames.Where(rn => !taggedNames.Contains(rn)).ToList();
        if (missing.Count > 0)
        {
            findings.Add(new GraphValidationFinding(
                GraphValidationCategory.PartiallyConditionedSlip,
                GraphValidationSeverity.Error,
                node.Id,
                null,
                $"Slip '{node.Name}' is PARTIALLY conditioned: {taggedNames.Count}/{routeNames.Count} routes tagged " +
                $"(missing: {string.Join(", ", missing)}). Every slip route must be conditioned " +
                "(straight Cross* → Closed, diagonal Slip* → Thrown). Re-derive the graph."));
        }
    }

    /// <summary>Route names from an <c>internalRoutes</c> JSON snapshot; tolerant of missing/garbage JSON.</summary>
    private static List<string> ParseRouteNames(string? internalRoutesJson)
    {
        // Like the ports parser, an empty or unreadable snapshot gives an empty list, which makes
        // the crossing check skip the node.
        if (string.IsNullOrWhiteSpace(internalRoutesJson))
        {
            return [];
        }

        try
        {
            return JsonSerializer.Deserialize<List<Topology.RSPInternalRoute>>(internalRoutesJson, RouteJsonOptions)
                       ?.Select(r => r.RouteName)
                       .ToList()
                   ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}

/// <summary>
/// A subtree's full transitive dependent set: node ids and edge ids.
/// </summary>
public sealed record GraphDependents(
    IReadOnlyList<Guid> NodeIds,
    IReadOnlyList<Guid> EdgeIds)
{
    /// <summary>The empty closure — nothing depends on the changed node.</summary>
    public static GraphDependents Empty { get; } = new([], []);
}
