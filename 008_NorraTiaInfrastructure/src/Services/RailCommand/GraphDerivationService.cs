using System.Text.Json;
using System.Text.Json.Serialization;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.CellConnections;
using NorraTia.Domain.Topology;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Derives the track graph of one layout from its switchboard cells. Two track cells are joined
/// when each has a port facing the other. A cell with other than two joined-up ports (an end, a
/// turnout, a crossing) becomes a node; each run of two-port cells between two node ports becomes
/// one edge. Panels are derived separately; nothing is saved.
/// </summary>
public sealed class GraphDerivationService : IGraphDerivationService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { Converters = { new JsonStringEnumConverter() } };
    private readonly IElementTypeCatalog _catalog;

    public GraphDerivationService(IElementTypeCatalog catalog) => _catalog = catalog;

    public GraphDerivationResult DeriveGraph(
        IReadOnlyList<SwitchboardPanel> panels,
        IReadOnlyList<SwitchboardCell> cells,
        Guid layoutId,
        Guid organizationId)
    {
        var nodes = new List<LayoutGraphNode>();
        var edges = new List<LayoutGraphEdge>();
        var cellToNode = cells.ToDictionary(c => c.Id, _ => (Guid?)null);
        var cellToEdge = cells.ToDictionary(c => c.Id, _ => (Guid?)null);
        var warnings = new List<string>();

        foreach (var panel in panels)
        {
            // One track cell per grid position; the first one met wins.
            var grid = new Dictionary<(int, int), (SwitchboardCell Cell, IReadOnlyList<RSPPort> Ports)>();
            foreach (var cell in cells.Where(c => c.PanelId == panel.Id))
            {
                var type = _catalog.GetAll().FirstOrDefault(t => t.Id == cell.ElementTypeId);
                if (type is null || !type.IsTrackElement) continue;
                var ports = _catalog.GetPorts(cell.ElementTypeId, cell.Orientation);
                if (ports.Count > 0 && !grid.TryAdd((cell.Col, cell.Row), (cell, ports)))
                    warnings.Add($"Panel '{panel.Name}': two track cells at {cell.Col},{cell.Row}; the second is ignored.");
            }

            (SwitchboardCell Cell, IReadOnlyList<RSPPort> Ports)? Neighbour(SwitchboardCell cell, CellDirection dir)
            {
                var (dx, dy) = ConnectionTable.DirectionOffset(dir);
                return grid.TryGetValue((cell.Col + dx, cell.Row + dy), out var n)
                       && n.Ports.Any(p => p.Direction == ConnectionTable.Opposite(dir)) ? n : null;
            }

            var nodeByCell = new Dictionary<Guid, LayoutGraphNode>();
            foreach (var (cell, ports) in grid.Values.Where(g => g.Ports.Count != 2))
            {
                var type = _catalog.GetById(cell.ElementTypeId);
                var node = LayoutGraphNode.Create(layoutId, organizationId,
                    cell.Name ?? $"{type.Code} {cell.Col},{cell.Row}",
                    ports.Count == 1 ? GraphNodeType.TrackEnd : GraphNodeType.Turnout,
                    cell.Col, cell.Row);
                // Ids are given here: the maps and the edges refer to nodes before anything is saved.
                node.OverrideId(Guid.NewGuid());
                node.SetPorts(JsonSerializer.Serialize(ports, JsonOptions));
                node.SetInternalRoutes(JsonSerializer.Serialize(_catalog.GetInternalRoutes(cell.ElementTypeId), JsonOptions));
                nodeByCell[cell.Id] = node;
                cellToNode[cell.Id] = node.Id;
                nodes.Add(node);
            }

            // Walk out of every node port; an edge found from both ends is made once.
            var usedPorts = new HashSet<(Guid, string)>();
            foreach (var (cellId, node) in nodeByCell)
            {
                var start = grid.Values.First(g => g.Cell.Id == cellId);
                foreach (var port in start.Ports)
                {
                    if (usedPorts.Contains((cellId, port.Name))) continue;
                    var run = new List<SwitchboardCell>();
                    var dir = port.Direction;
                    var current = start.Cell;
                    (SwitchboardCell Cell, IReadOnlyList<RSPPort> Ports)? next;
                    while ((next = Neighbour(current, dir)) is { } n && !nodeByCell.ContainsKey(n.Cell.Id) && !run.Contains(n.Cell))
                    {
                        run.Add(n.Cell);
                        dir = n.Ports.First(p => p.Direction != ConnectionTable.Opposite(dir)).Direction;
                        current = n.Cell;
                    }

                    if (next is not { } end || !nodeByCell.TryGetValue(end.Cell.Id, out var target))
                    {
                        if (run.Count > 0)
                            warnings.Add($"Panel '{panel.Name}': track from {node.Name} ends without a node at {current.Col},{current.Row}.");
                        continue;
                    }

                    var targetPort = end.Ports.First(p => p.Direction == ConnectionTable.Opposite(dir));
                    usedPorts.Add((cellId, port.Name));
                    usedPorts.Add((end.Cell.Id, targetPort.Name));
                    if (target.Id == node.Id)
                    {
                        warnings.Add($"Panel '{panel.Name}': track from {node.Name} loops back to it; left out.");
                        continue;
                    }

                    var trackClass = run.Select(c => c.TrackClass).FirstOrDefault(t => t is not null and not OperationalTrackClass.Maintenance);
                    var edge = LayoutGraphEdge.Create(layoutId, organizationId, node.Id, target.Id,
                        "Straight", trackClass?.ToString() ?? "Main", null, null);
                    edge.OverrideId(Guid.NewGuid());
                    edge.SetPorts(port.Name, targetPort.Name);
                    edges.Add(edge);
                    foreach (var c in run)
                        cellToEdge[c.Id] = edge.Id;
                }
            }

            // A closed run of two-port cells has no node to hang an edge on.
            var loose = grid.Values.Count(g => g.Ports.Count == 2 && cellToEdge[g.Cell.Id] is null);
            if (loose > 0)
                warnings.Add($"Panel '{panel.Name}': {loose} track cells are on no edge (a loop without a turnout or an unjoined piece).");
        }

        return new GraphDerivationResult(nodes, edges, [], [], cellToNode, cellToEdge, warnings);
    }
}
