using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.CellConnections;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Derives the layout graph from the switchboard: every track cell whose element does not simply
/// pass track through (an end, a turnout, a crossing) becomes a node, as does the track cell a
/// signal stands on or beside, and each run of pass-through cells between two such cells becomes
/// an edge. Cells join where each one's port points at the other, after the element's ports are
/// turned by the cell's orientation. A node cell that carries a graph node id (saved by the last
/// derivation) keeps it, so the graph derived on read names the nodes the cells were patched with.
/// </summary>
public sealed class GraphDerivationService : IGraphDerivationService
{
    private readonly IElementTypeCatalog _catalog;

    public GraphDerivationService(IElementTypeCatalog catalog)
    {
        _catalog = catalog;
    }

    public GraphDerivationResult DeriveGraph(
        IReadOnlyList<SwitchboardPanel> panels,
        IReadOnlyList<SwitchboardCell> cells,
        Guid layoutId,
        Guid organizationId)
    {
        var warnings = new List<string>();
        var nodes = new List<LayoutGraphNode>();
        var edges = new List<LayoutGraphEdge>();
        var cellToNode = new Dictionary<Guid, Guid?>();
        var cellToEdge = new Dictionary<Guid, Guid?>();

        // Track cells of each panel by grid position, with their turned ports.
        var grid = new Dictionary<(Guid Panel, int Col, int Row), (SwitchboardCell Cell, IReadOnlyList<CellDirection> Ports)>();
        foreach (var cell in cells)
        {
            var ports = _catalog.GetConnections(cell.ElementTypeId, cell.Orientation);
            if (ports.Count == 0)
                continue;
            grid[(cell.PanelId, cell.Col, cell.Row)] = (cell, ports);
            cellToNode[cell.Id] = null;
            cellToEdge[cell.Id] = null;
        }

        var nodeByCell = new Dictionary<Guid, LayoutGraphNode>();
        foreach (var (cell, ports) in grid.Values.Where(t => t.Ports.Count != 2))
        {
            var code = _catalog.GetById(cell.ElementTypeId).Code;
            var node = LayoutGraphNode.Create(
                layoutId,
                organizationId,
                string.IsNullOrWhiteSpace(cell.Name) ? $"{code} {cell.Col},{cell.Row}" : cell.Name,
                ports.Count == 1 ? GraphNodeType.END_NODE : GraphNodeType.TURNOUT,
                cell.Col,
                cell.Row);
            node.OverrideId(cell.GraphNodeId ?? SequentialGuid.NewGuid());
            nodes.Add(node);
            nodeByCell[cell.Id] = node;
            cellToNode[cell.Id] = node.Id;
        }

        // A signal cell binds to the track it stands on or beside (below, above, then either side):
        // that track cell becomes a signal node unless it is a node already, so the signal shares it.
        foreach (var signal in cells.Where(c => c.Band == SwitchboardBand.Signals))
        {
            var offsets = new[] { (0, 0), (0, 1), (0, -1), (1, 0), (-1, 0) };
            var track = offsets.Select(o => grid.TryGetValue((signal.PanelId, signal.Col + o.Item1, signal.Row + o.Item2), out var t) ? t.Cell : null)
                .FirstOrDefault(c => c is not null);
            if (track is null)
            {
                warnings.Add($"Signal at {signal.Col},{signal.Row} stands by no track; no node made");
                continue;
            }
            if (!nodeByCell.TryGetValue(track.Id, out var signalNode))
            {
                var code = _catalog.GetById(signal.ElementTypeId).Code;
                signalNode = LayoutGraphNode.Create(
                    layoutId,
                    organizationId,
                    string.IsNullOrWhiteSpace(signal.Name) ? $"{code} {signal.Col},{signal.Row}" : signal.Name,
                    GraphNodeType.SignalMast,
                    track.Col,
                    track.Row);
                signalNode.OverrideId(track.GraphNodeId ?? SequentialGuid.NewGuid());
                nodes.Add(signalNode);
                nodeByCell[track.Id] = signalNode;
                cellToNode[track.Id] = signalNode.Id;
            }
            cellToNode[signal.Id] = signalNode.Id;
        }

        // Walk out of every node port along pass-through cells until the next node; a port already
        // reached from the other end is skipped so each edge is made once.
        var usedPorts = new HashSet<(Guid Cell, CellDirection Port)>();
        foreach (var (cell, ports) in grid.Values.Where(t => nodeByCell.ContainsKey(t.Cell.Id)))
        {
            foreach (var port in ports)
            {
                if (!usedPorts.Add((cell.Id, port)))
                    continue;

                var path = new List<SwitchboardCell>();
                var (at, heading) = (cell, port);
                SwitchboardCell? end = null;
                while (true)
                {
                    var (dx, dy) = ConnectionTable.DirectionOffset(heading);
                    if (!grid.TryGetValue((at.PanelId, at.Col + dx, at.Row + dy), out var next)
                        || !next.Ports.Contains(ConnectionTable.Opposite(heading)))
                    {
                        warnings.Add($"Track at {at.Col},{at.Row} leads {heading} to no connecting cell");
                        break;
                    }

                    if (nodeByCell.ContainsKey(next.Cell.Id))
                    {
                        usedPorts.Add((next.Cell.Id, ConnectionTable.Opposite(heading)));
                        end = next.Cell;
                        break;
                    }

                    if (path.Contains(next.Cell))
                    {
                        warnings.Add($"Track loop through {next.Cell.Col},{next.Cell.Row} has no node");
                        break;
                    }

                    path.Add(next.Cell);
                    at = next.Cell;
                    heading = next.Ports.First(p => p != ConnectionTable.Opposite(heading));
                }

                if (end is null)
                    continue;
                if (end.Id == cell.Id)
                {
                    warnings.Add($"Track from {cell.Col},{cell.Row} returns to the same cell; no edge made");
                    continue;
                }

                var edge = LayoutGraphEdge.Create(
                    layoutId, organizationId, nodeByCell[cell.Id].Id, nodeByCell[end.Id].Id, "Straight", "Main", null, null);
                edges.Add(edge);
                foreach (var passed in path)
                    cellToEdge[passed.Id] = edge.Id;
            }
        }

        return new GraphDerivationResult(
            nodes,
            edges,
            Array.Empty<PowerDistrict>(),
            Array.Empty<PowerDistrictEdge>(),
            cellToNode,
            cellToEdge,
            warnings);
    }
}
