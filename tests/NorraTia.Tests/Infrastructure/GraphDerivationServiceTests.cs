/*
 * Builds an element catalog from two DTO snapshots, a one-port END and a two-port STRAIGHT. It
 * lays out a row of cells plus one stray end and passes them to DeriveGraph with no panels. It
 * then checks the nodes, the single edge, the cell-to-node and cell-to-edge maps, and the
 * warnings.
 */
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The layout editor's "derive graph": switchboard cells become graph nodes and edges.
/// </summary>
public class GraphDerivationServiceTests
{
    private static readonly Guid Org = Guid.NewGuid();
    private static readonly Guid Panel = Guid.NewGuid();

    /// <summary>
    /// Every cell uses the same static panel and organisation and the Track band. Only the
    /// position, element type id and orientation vary.
    /// </summary>
    private static SwitchboardCell Cell(int col, int row, int elementTypeId, byte orientation)
    {
        var cell = SwitchboardCell.Create(Panel, Org, col, row, SwitchboardBand.Track, 0, elementTypeId, orientation);
        return cell;
    }

    [Fact]
    public void Run_of_straights_between_two_ends_is_one_edge_and_an_open_end_is_reported()
    {
        var catalog = ElementTypeCatalog.CreateFromSnapshot(new[]
        {
            new ElementTypeDto { Id = 1, Code = "END", Band = SwitchboardBand.Track, ConnectionsJson = """{"ports":[{"name":"a","direction":"East"}]}""" },
            new ElementTypeDto { Id = 2, Code = "STRAIGHT", Band = SwitchboardBand.Track, ConnectionsJson = """{"ports":[{"name":"a","direction":"East"},{"name":"b","direction":"West"}]}""" },
        });
        var straights = new[] { Cell(1, 0, 2, 0), Cell(2, 0, 2, 0) };
        // Row 0 holds END, STRAIGHT, STRAIGHT and END at columns 0 to 3. The right-hand END has
        // orientation 4, unlike the left one, and the test expects it to join the run. An extra
        // END sits alone at column 0, row 2.
        var cells = new[] { Cell(0, 0, 1, 0), straights[0], straights[1], Cell(3, 0, 1, 4), Cell(0, 2, 1, 0) };

        var result = new GraphDerivationService(catalog).DeriveGraph(Array.Empty<SwitchboardPanel>(), cells, Guid.NewGuid(), Org);

        // The three END cells become the three nodes, and the two straights become no nodes.
        Assert.Equal(3, result.Nodes.Count);
        var edge = Assert.Single(result.Edges);
        // The edge's source is the column-0 end and its target is the column-3 end, in that order.
        Assert.Equal(new[] { result.CellToNodeMap[cells[0].Id], result.CellToNodeMap[cells[3].Id] }, new Guid?[] { edge.SourceNodeId, edge.TargetNodeId });
        Assert.All(straights, s => Assert.Equal(edge.Id, result.CellToEdgeMap[s.Id]));
        // The lone end at column 0, row 2 has nothing on its port. It is reported as a warning
        // containing its "column,row" position.
        Assert.Contains(result.Warnings, w => w.Contains("0,2"));
    }
}
