/*
 * Links operations entities to graph nodes once a layout's nodes have been derived. Bind first
 * narrows the derived nodes to the non-decommissioned operations-class ones and indexes them by Id
 * and by name. Locations and industries then resolve through their source cell via cellToNodeMap,
 * while network connections resolve by name. Each entity is updated in place with the found node
 * id or with null, and each failure adds exactly one diagnostic line, so the result's three counts
 * plus the number of diagnostics cover every input entity.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Services.Operations;

public sealed record OperationsBindingResult(
    int BoundLocations,
    int BoundIndustries,
    int BoundConnections,
    IReadOnlyList<string> Diagnostics);

public static class OperationsNodeBinder
{
    private static readonly HashSet<string> OperationsClassTrackClasses = new(StringComparer.OrdinalIgnoreCase)
    {
        "Spur", "Siding", "Industry", "Yard", "Interchange", "Staging",
    };

    /// <summary>
    /// The match is case-insensitive, so a TrackClass of "yard" or "SIDING" qualifies, and a null
    /// TrackClass never does.
    /// </summary>
    public static bool IsOperationsClassNode(LayoutGraphNode node)
    {
        ArgumentNullException.ThrowIfNull(node);
        return node.TrackClass is not null
            && OperationsClassTrackClasses.Contains(node.TrackClass);
    }

    public static OperationsBindingResult Bind(
        IReadOnlyCollection<LayoutGraphNode> derivedNodes,
        IReadOnlyDictionary<Guid, Guid?> cellToNodeMap,
        IReadOnlyCollection<OperationsLocation> locations,
        IReadOnlyCollection<LayoutIndustry> industries,
        IReadOnlyCollection<LayoutNetworkConnection> connections)
    {
        ArgumentNullException.ThrowIfNull(derivedNodes);
        ArgumentNullException.ThrowIfNull(cellToNodeMap);
        ArgumentNullException.ThrowIfNull(locations);
        ArgumentNullException.ThrowIfNull(industries);
        ArgumentNullException.ThrowIfNull(connections);

        // ToDictionary throws if two derived nodes share an Id.
        var opsNodes = derivedNodes
            .Where(n => n.OperationalStatus != OperationalStatus.Decommissioned && IsOperationsClassNode(n))
            .ToDictionary(n => n.Id);

        // The first node with a given name is stored, and any later node with the same name,
        // ignoring case, marks that name ambiguous. For example, nodes named "East Yard" and "EAST
        // YARD" leave a connection keyed "east yard" unbound. Nodes with blank names are skipped,
        // so no connection can ever match them.
        var nameToNode = new Dictionary<string, LayoutGraphNode>(StringComparer.OrdinalIgnoreCase);
        var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in opsNodes.Values)
        {
            if (string.IsNullOrWhiteSpace(n.Name))
            {
                continue;
            }

            if (!nameToNode.TryAdd(n.Name, n))
            {
                ambiguous.Add(n.Name);
            }
        }

        var diagnostics = new List<string>();
        var boundLocations = 0;
        var boundIndustries = 0;
        var boundConnections = 0;

        foreach (var loc in locations)
        {
            var nodeId = ResolveByCell(loc.SourceCellId, cellToNodeMap, opsNodes, diagnostics,
                "OperationsLocation", loc.Name);
            // This is called with null as well, so every location gets a set call on each pass,
            // not only the ones that resolve.
            loc.SetGraphNode(nodeId);
            if (nodeId is not null) boundLocations++;
        }

        foreach (var ind in industries)
        {
            var nodeId = ResolveByCell(ind.SourceCellId, cellToNodeMap, opsNodes, diagnostics,
                "LayoutIndustry", ind.Name);
            ind.SetBlockId(nodeId);
            if (nodeId is not null) boundIndustries++;
        }

        foreach (var conn in connections)
        {
            // BlockId takes precedence, and Name is the key only when BlockId is blank. For
            // example, a BlockId of "B12" is looked up as "B12" even if the connection's name
            // would match a node.
            var key = string.IsNullOrWhiteSpace(conn.BlockId) ? conn.Name : conn.BlockId;
            var node = ResolveByName(nameToNode, ambiguous, key, diagnostics,
                "LayoutNetworkConnection", conn.Name);
            conn.LinkToGraphNode(node?.Id);
            if (node is not null) boundConnections++;
        }

        return new OperationsBindingResult(boundLocations, boundIndustries, boundConnections, diagnostics);
    }

    /// <summary>
    /// Runs three checks in order, each with its own diagnostic: no source cell; a cell that is
    /// absent from the map or mapped to null; and a node that is not among the filtered operations
    /// nodes, which also covers a node missing from derivedNodes.
    /// </summary>
    private static Guid? ResolveByCell(
        Guid? sourceCellId,
        IReadOnlyDictionary<Guid, Guid?> cellToNodeMap,
        IReadOnlyDictionary<Guid, LayoutGraphNode> opsNodesById,
        List<string> diagnostics,
        string entityKind,
        string entityName)
    {
        if (sourceCellId is null)
        {
            diagnostics.Add($"{entityKind} '{entityName}' has no SourceCellId; left unbound.");
            return null;
        }

        if (!cellToNodeMap.TryGetValue(sourceCellId.Value, out var nodeId) || nodeId is null)
        {
            diagnostics.Add($"{entityKind} '{entityName}' source cell {sourceCellId} no longer maps to a node; left unbound.");
            return null;
        }

        if (!opsNodesById.ContainsKey(nodeId.Value))
        {
            diagnostics.Add($"{entityKind} '{entityName}' source cell resolves to a non-operations-class or decommissioned node; left unbound.");
            return null;
        }

        return nodeId;
    }

    private static LayoutGraphNode? ResolveByName(
        IReadOnlyDictionary<string, LayoutGraphNode> nodesByName,
        IReadOnlySet<string> ambiguousNames,
        string key,
        List<string> diagnostics,
        string entityKind,
        string entityName)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            diagnostics.Add($"{entityKind} '{entityName}' has no match key (blank name/BlockId); left unbound.");
            return null;
        }

        // Ambiguity is checked before the lookup because nodesByName still holds the first of the
        // duplicate nodes, and checking in the other order would bind to it.
        if (ambiguousNames.Contains(key))
        {
            diagnostics.Add($"{entityKind} '{entityName}' matches more than one operations-class node named '{key}'; left unbound (ambiguous).");
            return null;
        }

        if (!nodesByName.TryGetValue(key, out var node))
        {
            diagnostics.Add($"{entityKind} '{entityName}' has no matching operations-class node (key '{key}'); left unbound.");
            return null;
        }

        return node;
    }
}
