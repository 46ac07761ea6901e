using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.TrackEditor.Editing;

/// <summary>
/// Block element placement. A block spans several grid cells of a row and is stored with
/// <see cref="SwitchboardBand.Block"/>, alongside the underlying rail elements.
/// </summary>
public sealed partial class CellPlacementPlanner
{
    /// <summary>
    /// Plans block placement at the given start cell with the given span width.
    /// Returns which underlying geometry cells will be "covered" by the block. No mutation.
    /// </summary>
    public BlockPlacementResult? PlanBlockPlacement(
        int startCol, int row,
        int spanWidth,
        IReadOnlyList<EditorCellModel> cells)
    {
        // A width below 1 cannot cover any cells, so no plan is returned.
        if (spanWidth < 1)
        {
            return null;
        }

        // Reject placement if a block already exists at the start position
        if (cells.FirstOrDefault(c => c.Band == SwitchboardBand.Block && c.Row == row && c.Col == startCol) is not null)
        {
            return null;
        }

        var covered = new List<(int Col, int Row)>();
        // Empty cells within the span are left out, so the covered list can be shorter than
        // spanWidth.
        for (int i = startCol; i < startCol + spanWidth; i++)
        {
            if (FindGeometryCell(i, row, cells) is not null)
            {
                covered.Add((i, row));
            }
        }

        // Blocks lie along a row, so the orientation is always 0.
        return new BlockPlacementResult(startCol, row, spanWidth, 0, covered);
    }

    /// <summary>
    /// Recomputes which geometry cells a block starting at the given cell
    /// covers after a width change. No mutation.
    /// </summary>
    public List<(int Col, int Row)> ComputeBlockSegmentCells(
        int startCol, int row,
        int newSpanWidth,
        IReadOnlyList<EditorCellModel> cells)
    {
        var covered = new List<(int Col, int Row)>();
        // A width of zero or less returns an empty list, with no null result as PlanBlockPlacement
        // gives.
        for (int i = startCol; i < startCol + newSpanWidth; i++)
        {
            if (FindGeometryCell(i, row, cells) is not null)
            {
                covered.Add((i, row));
            }
        }

        return covered;
    }

    // ───── Block result ─────

    public sealed record BlockPlacementResult(
        int Col, int Row,
        int SpanWidth,
        byte Orientation,
        List<(int Col, int Row)> UnderlyingGeometryCells);
}
