using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.CellConnections;

namespace NorraTia.App.TrackEditor.Editing;

/// <summary>
/// Placement planner that determines element type and orientation
/// based on existing geometry, the intended drag direction, and whether a cell
/// is the last one in the drag sequence.
/// </summary>
public sealed partial class CellPlacementPlanner
{
    // ───── Public API ─────

    /// <summary>
    /// Decides what element to place at a cell during a drag operation.
    /// <paramref name="isEndCell"/> is true for the last cell of a drag sequence,
    /// which resolves a curve or turnout when joining existing straight track diagonally.
    /// </summary>
    public PlacementResult? Decide(
        int col, int row,
        CellDirection drawDirection,
        bool isEndCell,
        IReadOnlyList<EditorCellModel> cells)
    {
        var existing = FindGeometryCell(col, row, cells);
        byte drawOrientation = DirectionToOrientation(drawDirection);

        if (existing is null)
        {
            return new PlacementResult("straight", SwitchboardBand.Track, drawOrientation, false);
        }

        // Only empty cells, bumpers and straights are handled; any other element yields null and
        // is left out of the plan.
        return existing.Code switch
        {
            "stub" => HandleBumperCell(existing, drawDirection, drawOrientation, isEndCell, cells),
            "straight" => HandleStraightCell(existing, col, row, drawDirection, drawOrientation, isEndCell, cells),
            _ => null, // Unsupported element type — skip
        };
    }

    /// <summary>
    /// Returns a preview classification for the ghost cell at the cursor.
    /// No mutation.
    /// </summary>
    public CellPreviewKind GetPreviewKind(
        int col, int row,
        CellDirection drawDirection,
        bool isEndCell,
        IReadOnlyList<EditorCellModel> cells)
    {
        var existing = FindGeometryCell(col, row, cells);
        if (existing is null)
        {
            return CellPreviewKind.NewStraight;
        }

        if (existing.Code == "stub")
        {
            return HandleBumperCell(existing, drawDirection, DirectionToOrientation(drawDirection), isEndCell, cells).ElementTypeCode == "curve"
                ? CellPreviewKind.Curve
                : CellPreviewKind.NewStraight;
        }

        if (existing.Code != "straight")
        {
            return CellPreviewKind.NoOp;
        }

        int ori1 = existing.Orientation;
        int ori2 = DirectionToOrientation(drawDirection);
        int angleDiff = OrientationAngleDiff(ori1, ori2);

        // Orientations run 0 to 3 for a straight, so a difference of 0 or 4 means the draw runs
        // along the existing track and nothing changes.
        if (angleDiff is 0 or 4)
        {
            return CellPreviewKind.NoOp;
        }

        // Only a diagonal end cell bends or branches, the same as HandleStraightCell; a
        // perpendicular one is placed as a crossing.
        if (isEndCell && angleDiff is 1 or 3)
        {
            bool trackEndOnDrawSide = IsTrackEndOnSideOf(
                existing, col, row,
                ConnectionTable.Opposite(drawDirection),
                cells);

            // An open end on the side the draw comes from can bend into a curve; a connected end
            // needs a turnout so the existing line is kept.
            return trackEndOnDrawSide ? CellPreviewKind.Curve : CellPreviewKind.Turnout;
        }

        return CellPreviewKind.Crossing;
    }

    /// <summary>
    /// Decides placement along a straight-line drag from start to end and returns it per cell.
    /// Does not mutate <paramref name="cells"/>.
    /// </summary>
    public List<(int Col, int Row, PlacementResult Result)> PlanDragToDraw(
        int startCol, int startRow,
        int endCol, int endRow,
        IReadOnlyList<EditorCellModel> cells,
        bool placeTerminalBumpers = true)
    {
        var results = new List<(int, int, PlacementResult)>();

        // Sign clamps each axis step to -1, 0 or 1, so a drag that is not a pure row, column or
        // 45-degree line still walks one cell per step and stops moving on an axis once that axis
        // reaches its end.
        int deltaCol = Math.Sign(endCol - startCol);
        int deltaRow = Math.Sign(endRow - startRow);

        // A zero-length drag yields an empty plan, so AddTerminalBumpers never sees a single-cell
        // drag from here.
        if (deltaCol == 0 && deltaRow == 0)
        {
            return results;
        }

        CellDirection drawDirection = DeltaToDirection(deltaCol, deltaRow);

        // First cell — resolved against the existing geometry in the draw direction
        var firstExisting = FindGeometryCell(startCol, startRow, cells);
        if (firstExisting is null)
        {
            byte o = DirectionToOrientation(drawDirection);
            results.Add((startCol, startRow,
                new PlacementResult("straight", SwitchboardBand.Track, o, false)));
        }
        else if (firstExisting.Code == "straight")
        {
            switch (OrientationAngleDiff(firstExisting.Orientation, DirectionToOrientation(drawDirection)))
            {
                case 0:
                case 4:
                    break;
                // A perpendicular or diagonal draw away from an open track end bends that end into
                // a curve; a curve is tried first and a turnout is the fallback.
                case 1 or 3 when IsTrackEndOnSideOf(firstExisting, startCol, startRow, drawDirection, cells):
                {
                    var curve = ResolveCurve(firstExisting.Orientation, drawDirection);
                    if (curve is not null)
                    {
                        results.Add((startCol, startRow, curve));
                        break;
                    }

                    var turnout = ResolveTurnout(firstExisting, drawDirection);
                    if (turnout is not null)
                    {
                        results.Add((startCol, startRow, turnout));
                    }

                    break;
                }
                // Angle 2, or a track end that is already connected, gets a branching turnout
                // rather than a curve.
                default:
                {
                    var turnoutResult = ResolveTurnout(firstExisting, drawDirection);
                    if (turnoutResult is not null)
                    {
                        results.Add((startCol, startRow, turnoutResult));
                    }

                    break;
                }
            }
        }
        else if (firstExisting.Code == "stub")
        {
            // Reducing modulo 4 drops which way the bumper faces and keeps only its axis, so the
            // angle comparison below treats both facings the same.
            byte stubOrientation = (byte)(firstExisting.Orientation % 4);
            byte drawOrientation = DirectionToOrientation(drawDirection);
            int angleDiff = OrientationAngleDiff(stubOrientation, drawOrientation);
            if (angleDiff is 0 or 4)
            {
                results.Add((startCol, startRow,
                    new PlacementResult("straight", SwitchboardBand.Track, drawOrientation, true)));
            }
            else if (angleDiff is 1 or 3)
            {
                var curve = ResolveCurve(stubOrientation, drawDirection);
                if (curve is not null)
                {
                    results.Add((startCol, startRow, curve));
                }
                else
                {
                    results.Add((startCol, startRow,
                        new PlacementResult("straight", SwitchboardBand.Track, drawOrientation, true)));
                }
            }
            else
            {
                results.Add((startCol, startRow,
                    new PlacementResult("straight", SwitchboardBand.Track, drawOrientation, true)));
            }
        }

        // Middle cells + last cell
        int col = startCol + deltaCol;
        int row = startRow + deltaRow;
        // Runs through every cell strictly between start and end; the end cell is handled after
        // the loop with isEndCell set to true.
        while (col != endCol || row != endRow)
        {
            var result = Decide(col, row, drawDirection, false, cells);
            if (result is not null)
            {
                results.Add((col, row, result));
            }

            // Each axis stops advancing once it reaches its target, so on a lopsided drag the loop
            // finishes along one axis and still terminates.
            if (col != endCol) col += deltaCol;
            if (row != endRow) row += deltaRow;
        }

        // Last cell — use isEndCell=true
        var lastResult = Decide(endCol, endRow, drawDirection, true, cells);
        if (lastResult is not null)
        {
            results.Add((endCol, endRow, lastResult));
        }

        if (placeTerminalBumpers)
        {
            AddTerminalBumpers(results, deltaCol, deltaRow, cells);
        }

        return results;
    }

    // ───── Geometry lookup ─────

    private static EditorCellModel? FindGeometryCell(int col, int row, IReadOnlyList<EditorCellModel> cells)
    {
        for (int i = 0; i < cells.Count; i++)
        {
            var cell = cells[i];
            // Only the geometry bands count, so a block marker that shares the cell is skipped and
            // the rail beneath it is found.
            if (cell.Col == col && cell.Row == row && IsGeometryBand(cell.Band))
            {
                return cell;
            }
        }

        return null;
    }

    /// <summary>
    /// Relies on the band enum ordering, with every geometry band between Track and Block.
    /// </summary>
    private static bool IsGeometryBand(SwitchboardBand band) =>
        band >= SwitchboardBand.Track && band < SwitchboardBand.Block;

    // ───── Existing element handling ─────

    private static PlacementResult HandleBumperCell(
        EditorCellModel existing,
        CellDirection drawDirection,
        byte drawOrientation,
        bool isEndCell,
        IReadOnlyList<EditorCellModel> cells)
    {
        bool bumperAxisAligned = IsAxisAligned(existing.Orientation);
        bool drawDiagonal = !IsAxisAligned(drawOrientation);

        // An end cell that meets a horizontal or vertical bumper on a diagonal draw becomes a
        // curve; in every other case the bumper is replaced by a straight.
        if (isEndCell && bumperAxisAligned && drawDiagonal)
        {
            var curve = ResolveCurve(existing.Orientation, ConnectionTable.Opposite(drawDirection));
            if (curve is not null)
            {
                return curve;
            }
        }

        return new PlacementResult("straight", SwitchboardBand.Track, drawOrientation, true);
    }

    private static PlacementResult? HandleStraightCell(
        EditorCellModel existing, int col, int row,
        CellDirection drawDirection,
        byte drawOrientation,
        bool isEndCell,
        IReadOnlyList<EditorCellModel> cells)
    {
        int angleDiff = OrientationAngleDiff(existing.Orientation, drawOrientation);
        if (angleDiff is 0 or 4)
        {
            return null;
        }

        // A diagonal draw into track shows a curve or turnout only when the drag ends there; middle
        // cells that pass through, and perpendicular draws, become crossings.
        if (isEndCell && angleDiff is 1 or 3)
        {
            CellDirection backDirection = ConnectionTable.Opposite(drawDirection);
            if (IsTrackEndOnSideOf(existing, col, row, backDirection, cells))
            {
                return ResolveCurve(existing.Orientation, backDirection) ?? ResolveTurnout(existing, backDirection);
            }

            return ResolveTurnout(existing, backDirection);
        }

        if (angleDiff == 2)
        {
            // Math.Min picks one stable orientation whichever of the two perpendicular tracks came
            // first.
            return new PlacementResult("crossing-perpendicular", SwitchboardBand.Crossing,
                Math.Min(existing.Orientation, drawOrientation), true);
        }

        if (angleDiff is 1 or 3)
        {
            return new PlacementResult("diamond-crossing", SwitchboardBand.Crossing,
                ResolveDiamondCrossingOrientation(existing.Orientation, drawOrientation), true);
        }

        return null;
    }

    // ───── Turnout resolution ─────

    /// <summary>
    /// Resolves turnout left/right based on which direction from the existing track's center
    /// the drawer is pulling into. Builds the turnout facing the correct way.
    /// </summary>
    private static PlacementResult ResolveTurnout(
        EditorCellModel existingTrack, CellDirection drawDirection)
    {
        int oriTrack = existingTrack.Orientation;

        // Both branch directions
        CellDirection branchCW = (CellDirection)((4 + oriTrack) % 8);
        // Direction values 0 to 7 step around the compass, so the two ends of a straight with
        // orientation o are o and o+4. For example, o=2 gives ends 2 and 6.
        CellDirection branchCCW = (CellDirection)((oriTrack) % 8);
        int diffCW = DirectionDiff(branchCW, drawDirection);
        int diffCCW = DirectionDiff(branchCCW, drawDirection);

        // A tie goes to the clockwise end.
        CellDirection branchDir = diffCW <= diffCCW ? branchCW : branchCCW;

        // Turnout left vs right: determined by the signed direction diff from branch to draw.
        int signedDiff = ((int)drawDirection - (int)branchDir + 8) % 8;
        string turnoutCode = signedDiff >= 5 ? "turnout-left" : "turnout-right";

        byte orientation = (byte)((int)branchDir % 8);

        return new PlacementResult(turnoutCode, SwitchboardBand.Point, orientation, true);
    }

    // ───── Curve resolution ─────

    /// <summary>
    /// Tries each curve orientation i, pairing directions (i + 4) and (i + 7) mod 8, to find one
    /// whose ends are the branch direction and one end of the existing element.
    /// </summary>
    private static PlacementResult? ResolveCurve(byte existingOrientation, CellDirection branchDirection)
    {
        CellDirection middleDir = (CellDirection)((4 + existingOrientation) % 8);
        CellDirection exitDir = (CellDirection)(existingOrientation % 8);

        // Curve orientation i joins directions i+4 and i+7 modulo 8. For example, i=1 joins 5 and
        // 0.
        for (int i = 0; i < 8; i++)
        {
            CellDirection iDir = (CellDirection)((4 + i) % 8);
            CellDirection iPlus7Dir = (CellDirection)((7 + i) % 8);

            bool branchMatchesI = iDir == branchDirection;
            bool branchMatchesI7 = iPlus7Dir == branchDirection;
            bool middleMatchesI = iDir == middleDir || iDir == exitDir;
            bool middleMatchesI7 = iPlus7Dir == middleDir || iPlus7Dir == exitDir;

            if ((branchMatchesI && middleMatchesI7) || (branchMatchesI7 && middleMatchesI))
            {
                return new PlacementResult("curve", SwitchboardBand.Track, (byte)i, true);
            }
        }

        return null;
    }

    // ───── Terminal bumper logic ─────

    /// <summary>
    /// Replaces the last cell with a bumper (stub) if it is a straight element with no geometry
    /// beyond it, and replaces the first newly placed straight element with a bumper facing back
    /// if no geometry lies behind it.
    /// </summary>
    private static void AddTerminalBumpers(
        List<(int Col, int Row, PlacementResult Result)> results,
        int deltaCol, int deltaRow,
        IReadOnlyList<EditorCellModel> cells)
    {
        if (results.Count == 0)
        {
            return;
        }

        CellDirection drawDir = DeltaToDirection(deltaCol, deltaRow);
        CellDirection oppDir = ConnectionTable.Opposite(drawDir);
        byte dirOrientation = (byte)drawDir;
        byte oppOrientation = (byte)oppDir;

        // Last cell: if straight track and nothing extends it, replace with bumper
        (int Col, int Row, PlacementResult Result) lastEntry = results[^1];
        int lastCol = lastEntry.Col;
        int lastRow = lastEntry.Row;
        PlacementResult lastResult = lastEntry.Result;

        if (lastResult.ElementTypeCode is "straight")
        {
            (int dc, int dr) = ConnectionTable.DirectionOffset(drawDir);
            var nextCell = FindGeometryCell(lastCol + dc, lastRow + dr, cells);
            if (nextCell is null)
            {
                results[^1] = (lastCol, lastRow,
                    new PlacementResult("stub", SwitchboardBand.Track,
                        dirOrientation, lastResult.ReplacesExisting));
            }
        }

        // Find the first new track cell (not replaces-existing) and check its opposite →
        var firstNewEntry = results.FirstOrDefault(r =>
            r.Result.ElementTypeCode is "straight" && !r.Result.ReplacesExisting);
        // FirstOrDefault on a value tuple returns default rather than null, so an all-default
        // entry means no new straight was found.
        if (firstNewEntry.Item1 == 0 && firstNewEntry.Item2 == 0 && firstNewEntry.Result == null)
        {
            return;
        }

        (int dc2, int dr2) = ConnectionTable.DirectionOffset(oppDir);
        int prevCol = firstNewEntry.Col + dc2;
        int prevRow = firstNewEntry.Row + dr2;
        var prevCell = FindGeometryCell(prevCol, prevRow, cells);
        if (prevCell is null)
        {
            // IndexOf uses record value equality and returns the first equal entry.
            int idx = results.IndexOf(firstNewEntry);
            if (idx >= 0)
            {
                results[idx] = (firstNewEntry.Col, firstNewEntry.Row,
                    new PlacementResult("stub", SwitchboardBand.Track,
                        oppOrientation, false));
            }
        }
    }

    // ───── Helpers ─────

    public static byte DirectionToOrientation(CellDirection dir) => (byte)((int)dir % 4);

    public static int OrientationAngleDiff(int ori1, int ori2)
    {
        // Wraps the difference so it is at most 4. For example, 1 and 7 give 6, which becomes 2.
        int raw = Math.Abs(ori1 - ori2) % 8;
        return raw > 4 ? 8 - raw : raw;
    }

    private static int DirectionDiff(CellDirection a, CellDirection b)
    {
        int raw = Math.Abs((int)a - (int)b) % 8;
        return raw > 4 ? 8 - raw : raw;
    }

    /// <summary>
    /// Any pair not in the table, including (0,0), falls back to Right.
    /// </summary>
    public static CellDirection DeltaToDirection(int deltaCol, int deltaRow) => (deltaCol, deltaRow) switch
    {
        (1, 0) => CellDirection.Right,
        (1, 1) => CellDirection.RightDown,
        (0, 1) => CellDirection.Down,
        (-1, 1) => CellDirection.LeftDown,
        (-1, 0) => CellDirection.Left,
        (-1, -1) => CellDirection.LeftUp,
        (0, -1) => CellDirection.Up,
        (1, -1) => CellDirection.RightUp,
        _ => CellDirection.Right,
    };

    public sealed record PlacementResult(
        string ElementTypeCode,
        SwitchboardBand Band,
        byte Orientation,
        bool ReplacesExisting);

    /// <summary>
    /// Classifies what the preview ghost would do at a cell, without mutating.
    /// </summary>
    public enum CellPreviewKind
    {
        NewStraight,
        Crossing,
        Turnout,
        Curve,
        Bumper,
        NoOp,
    }

    private static bool IsTrackEndOnSideOf(
        EditorCellModel existing, int col, int row,
        CellDirection direction,
        IReadOnlyList<EditorCellModel> cells)
    {
        int ori = existing.Orientation;
        CellDirection cw = (CellDirection)((4 + ori) % 8);
        CellDirection ccw = (CellDirection)((ori) % 8);

        int diffCW = DirectionDiff(cw, direction);
        int diffCCW = DirectionDiff(ccw, direction);

        // Looks one cell past the track end nearest the given direction; an empty neighbour means
        // that end is open.
        var (dc, dr) = ConnectionTable.DirectionOffset(diffCW <= diffCCW ? cw : ccw);
        return FindGeometryCell(col + dc, row + dr, cells) is null;
    }

    private static bool IsAxisAligned(byte orientation) => orientation % 2 == 0;

    internal static byte ResolveDiamondCrossingOrientation(byte oriA, byte oriB)
    {
        // Normalize so the axis-aligned (even) orientation is first.
        byte first, second;
        if (IsAxisAligned(oriA))
        {
            first = oriA;
            second = oriB;
        }
        else
        {
            first = oriB;
            second = oriA;
        }

        // The XOR picks which of the two diagonals the diamond uses relative to the even
        // orientation; the result is first or first+1.
        bool useTilt = first == 0 ^ second == 3;
        return (byte)(first + (useTilt ? 1 : 0));
    }
}
