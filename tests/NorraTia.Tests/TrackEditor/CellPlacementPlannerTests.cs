/*
 * Checks how CellPlacementPlanner turns a straight or diagonal drag into placements when track
 * already lies on the panel, by comparing a compact text rendering of the plan.
 */
using NorraTia.App.TrackEditor.Editing;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Tests.TrackEditor;

/// <summary>How a drag resolves against the track already on the panel.</summary>
public class CellPlacementPlannerTests
{
    /// <summary>
    /// Builds a horizontal run of straight cells on one row from fromCol to toCol inclusive, so
    /// Run(3, 3, 5) gives columns 3, 4 and 5.
    /// </summary>
    private static List<EditorCellModel> Run(int row, int fromCol, int toCol) =>
        Enumerable.Range(fromCol, toCol - fromCol + 1).Select(c => new EditorCellModel(Guid.NewGuid(), row, c, SwitchboardBand.Track, "straight")).ToList();

    /// <summary>
    /// Renders each placement as "col,row:code/orientation", adds "!" when it replaces an existing
    /// cell, and joins them with spaces.
    /// </summary>
    private static string Plan(int startCol, int startRow, int endCol, int endRow, List<EditorCellModel> cells) =>
        string.Join(" ", new CellPlacementPlanner().PlanDragToDraw(startCol, startRow, endCol, endRow, cells)
            .Select(p => $"{p.Col},{p.Row}:{p.Result.ElementTypeCode}/{p.Result.Orientation}{(p.Result.ReplacesExisting ? "!" : "")}"));

    [Fact]
    public void A_drag_across_track_crosses_it_runs_along_it_unchanged_and_a_diagonal_into_its_open_end_bends_it()
    {
        // Reuses Run for one cell and moves it to column 3, row 2 with orientation 2, giving a
        // single vertical straight.
        var vertical = Run(0, 0, 0).Select(c => c with { Col = 3, Row = 2, Orientation = 2 }).ToList();

        // code/orientation in 45-degree steps; "!" replaces the cell that stands there.
        Assert.Equal("1,2:stub/4 2,2:straight/0 3,2:crossing-perpendicular/0! 4,2:straight/0 5,2:stub/0", Plan(1, 2, 5, 2, vertical));
        // A drag along row 3 over the existing run at columns 3 to 5 plans only the cells outside
        // it. The run is left as it is, so columns 3 to 5 are absent from the expected plan.
        Assert.Equal("1,3:stub/4 2,3:straight/0 6,3:stub/0", Plan(1, 3, 6, 3, Run(3, 3, 5)));
        Assert.Equal("1,1:stub/5 2,2:straight/1 3,3:curve/1!", Plan(1, 1, 3, 3, Run(3, 3, 6)));
    }
}
