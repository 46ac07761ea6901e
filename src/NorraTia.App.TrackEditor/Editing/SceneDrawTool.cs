/*
 * Turns a press-to-release gesture on the track grid into cell placements and writes them to the
 * scene. Plan places the armed element for a single-cell click, or passes a snapshot of every
 * scene cell to the planner for a drag. Apply runs Plan, saves the cells about to be overwritten
 * for undo, then writes all placements in one ApplyCells call.
 */
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RailCommand;
namespace NorraTia.App.TrackEditor.Editing;
public sealed class SceneDrawTool
{
    private readonly CellPlacementPlanner _planner = new();
    public IReadOnlyList<EditorPlacement> Plan(TrackEditorScene scene, ElementTypeView? armed, byte armedOrientation, (int row, int col) start, (int row, int col) end)
    {
        if (scene == null)
        {
            return Array.Empty<EditorPlacement>();
        }
        List<EditorPlacement> placements = new List<EditorPlacement>();
        // Equal start and end means a click, and with nothing armed there is nothing to place.
        if (start.row == end.row && start.col == end.col)
        {
            if (armed == null)
            {
                return Array.Empty<EditorPlacement>();
            }
            AddPlacement(scene, placements, start.col, start.row, armed.Code, armed.Band, armedOrientation, true);
            return placements;
        }
        // The planner works on copies of the current cells, so it can route around existing track
        // without changing the scene.
        List<EditorCellModel> staged = scene.AllCells().Select((EditorCell c) => new EditorCellModel(c.CellId, c.Row, c.Col, c.Band, c.Code, c.Orientation)).ToList();
        foreach (var (col, row, placementResult) in _planner.PlanDragToDraw(start.col, start.row, end.col, end.row, staged, true))
        {
            AddPlacement(scene, placements, col, row, placementResult.ElementTypeCode, placementResult.Band, placementResult.Orientation, placementResult.ReplacesExisting);
        }
        return placements;
    }
    public DrawResult Apply(TrackEditorScene scene, ElementTypeView? armed, byte armedOrientation, (int row, int col) start, (int row, int col) end)
    {
        IReadOnlyList<EditorPlacement> placed = Plan(scene, armed, armedOrientation, start, end);
        if (placed.Count == 0)
        {
            return new DrawResult(placed, Array.Empty<EditorCell>());
        }
        // The previous cells are read before ApplyCells runs, because afterwards CellAt would
        // return the new cells.
        List<EditorCell> undone = new List<EditorCell>();
        foreach (EditorPlacement item in placed)
        {
            EditorCell? before = scene.CellAt(item.Row, item.Col);
            if (before.HasValue)
            {
                EditorCell valueOrDefault = before.GetValueOrDefault();
                undone.Add(valueOrDefault);
            }
        }
        scene.ApplyCells(placed.Select(ToCell).ToList());
        return new DrawResult(placed, undone);
    }
    public static EditorCell ToCell(EditorPlacement p)
    {
        return new EditorCell(p.CellId, p.Row, p.Col, p.Band, p.Code, p.Orientation);
    }
    private static void AddPlacement(TrackEditorScene scene, List<EditorPlacement> placements, int col, int row, string code, SwitchboardBand band, byte orientation, bool replaces)
    {
        EditorCell? editorCell = scene.CellAt(row, col);
        // Each placement gets a fresh id, and it records the replaced cell's id only when replaces
        // is true and a cell already sits at that position.
        placements.Add(new EditorPlacement(col, row, code, band, orientation, Guid.NewGuid(), replaces ? (editorCell.HasValue ? new Guid?(editorCell.GetValueOrDefault().CellId) : null) : null));
    }
}
