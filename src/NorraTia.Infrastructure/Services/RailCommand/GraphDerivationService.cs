using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.CellConnections;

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
    /// <summary>Where a signal's track is looked for: its own cell, below, above, right, left.</summary>
    private static readonly (int Col, int Row)[] SignalTrackOffsets = { (0, 0), (0, 1), (0, -1), (1, 0), (-1, 0) };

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

        // A node stands on a track cell and keeps the graph node id that cell (else the cell that
        // makes it) was saved with; it is named after the cell that makes it (the cell's own name,
        // else its code and position).
        var nodeByCell = new Dictionary<Guid, LayoutGraphNode>();
        LayoutGraphNode AddNode(SwitchboardCell at, SwitchboardCell named, GraphNodeType type)
        {
            var code = _catalog.GetById(named.ElementTypeId).Code;
            var node = LayoutGraphNode.Create(
                layoutId,
                organizationId,
                string.IsNullOrWhiteSpace(named.Name) ? $"{code} {named.Col},{named.Row}" : named.Name,
                type,
                at.Col,
                at.Row);
            if ((at.GraphNodeId ?? named.GraphNodeId) is { } savedId)
                node.OverrideId(savedId);
            nodes.Add(node);
            nodeByCell[at.Id] = node;
            cellToNode[at.Id] = node.Id;
            return node;
        }

        foreach (var (cell, ports) in grid.Values.Where(t => t.Ports.Count != 2))
            AddNode(cell, cell, ports.Count == 1 ? GraphNodeType.END_NODE : GraphNodeType.TURNOUT);

        // A signal cell binds to the track it stands on or beside (below, above, then either side):
        // that track cell becomes a signal node unless it is a node already, so the signal shares it.
        // A block-segment cell is left linked to no node, so Ops Readiness still counts its block;
        // the signal cell alone carries the node (and its id into the next derivation).
        foreach (var signal in cells.Where(c => c.Band == SwitchboardBand.Signals))
        {
            var track = SignalTrackOffsets.Select(o => grid.TryGetValue((signal.PanelId, signal.Col + o.Col, signal.Row + o.Row), out var t) ? t.Cell : null)
                .FirstOrDefault(c => c is not null);
            if (track is null)
            {
                warnings.Add($"Signal at {signal.Col},{signal.Row} stands by no track; no node made");
                continue;
            }
            if (!nodeByCell.TryGetValue(track.Id, out var signalNode))
            {
                signalNode = AddNode(track, signal, GraphNodeType.SignalMast);
                if (track.IsBlockSegment)
                    cellToNode[track.Id] = null;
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
