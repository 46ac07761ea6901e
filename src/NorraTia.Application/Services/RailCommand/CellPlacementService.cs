using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.CellConnections;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Pure / stateless cell placement decision engine.
///
/// Takes the current cell layout + draw intent and returns what should happen
/// to the cell at that position: nothing, a new straight, a crossing, a
/// turnout, or a curve. The result tells the front end which element type and
/// orientation to send to the API.
///
/// NO EF Core. NO HTTP. NO entity mutation. NO side effects.
/// All inputs as parameters; all outputs as return values.
/// </summary>
public sealed class CellPlacementService
{
    private const string ENTITY_TYPE_STRAIGHT = "straight";
    private const string ENTITY_TYPE_STUB = "stub";
    private const string ENTITY_TYPE_TURNOUT_LEFT = "turnout-left";
    private const string ENTITY_TYPE_TURNOUT_RIGHT = "turnout-right";

    private readonly IElementTypeCatalog _catalog;

    public CellPlacementService(IElementTypeCatalog catalog)
    {
        _catalog = catalog;
    }

    /// <summary>
    /// Decides what switchboard element to place when drawing in the given
    /// direction to the given cell position.
    ///
    /// Same-direction draws on straights return null (already track).
    /// Perpendicular draws return what's needed to connect.
    /// </summary>
    public PlacementResult? Decide(
        int col,
        int row,
        CellDirection drawDirection,
        bool isEndCell,
        IReadOnlyList<SwitchboardCellDto> cells)
    {
        var existing = FindGeometryCell(col, row, cells);

        byte drawOrientation = DirectionToOrientation(drawDirection);

        // An empty cell always gets a fresh straight; its orientation folds the draw direction to
        // 0-3, so drawing Left or Right gives the same straight.
        if (existing is null)
            return new PlacementResult(ENTITY_TYPE_STRAIGHT, SwitchboardBand.Road, drawOrientation, ReplacesExisting: false);

        if (existing.ElementTypeCode == ENTITY_TYPE_STUB)
            return HandleBumperCell(existing, drawDirection, drawOrientation, isEndCell, cells);

        if (existing.ElementTypeCode == ENTITY_TYPE_STRAIGHT)
            return HandleStraightCell(existing, col, row, drawDirection, drawOrientation, isEndCell, cells);

        // Curves, turnouts, crossings and any other element type are left as they are. Null means
        // no placement for this cell.
        return null;
    }

    /// <summary>
    /// Classifies what the switchboard is about to do when drawing in <paramref name="drawDirection"/>
    /// onto the cell at (<paramref name="col"/>, <paramref name="row"/>) — without actually drawing.
    ///
    /// Returns one of: NewStraight, Crossing, Turnout, Curve, NoOp.
    /// </summary>
    public CellPreviewKind GetPreviewKind(
        int col,
        int row,
        CellDirection drawDirection,
        bool isEndCell,
        IReadOnlyList<SwitchboardCellDto> cells)
    {
        var existing = FindGeometryCell(col, row, cells);
        if (existing is null)
            return CellPreviewKind.NewStraight;

        if (existing.ElementTypeCode == ENTITY_TYPE_STUB)
            return HandleBumperCell(existing, drawDirection, DirectionToOrientation(drawDirection), isEndCell, cells).ElementTypeCode == "curve"
                ? CellPreviewKind.Curve
                : CellPreviewKind.NewStraight;

        if (existing.ElementTypeCode != ENTITY_TYPE_STRAIGHT)
            return CellPreviewKind.NoOp;

        int angleDiff = OrientationAngleDiff(existing.Orientation, DirectionToOrientation(drawDirection));
        // Orientations are 0-3 here, so the check comes down to 0: the draw runs along the
        // existing straight and nothing changes. This must keep matching HandleStraightCell, or
        // the preview will show something other than what is placed.
        if (angleDiff == 0 || angleDiff == 4)
            return CellPreviewKind.NoOp;

        if (isEndCell && angleDiff != 2)
        {
            // The branch is checked on the side the draw comes from (the opposite of the draw
            // direction), the same as HandleStraightCell.
            return IsTrackEndOnSideOf(existing, col, row, ConnectionTable.Opposite(drawDirection), cells)
                ? CellPreviewKind.Curve
                : CellPreviewKind.Turnout;
        }

        return CellPreviewKind.Crossing;
    }

    /// <summary>
    /// Plan placements for a continuous drag from (<paramref name="startCol"/>,<paramref name="startRow"/>)
    /// to (<paramref name="endCol"/>,<paramref name="endRow"/>).
    ///
    /// Returns an ordered list of (col, row, PlacementResult) tuples. Empty cells
    /// along the drag become new straights. Cells where the user crossed
    /// existing track become crossings / turnouts / curves.
    ///
    /// Same-direction draws over existing track are no-ops (ignored).
    ///
    /// If <paramref name="placeTerminalBumpers"/> is true (the default), the last
    /// cell and the first new straight become stubs where no track continues
    /// beyond them.
    /// </summary>
    public List<(int Col, int Row, PlacementResult Result)> PlanDragToDraw(
        int startCol, int startRow,
        int endCol, int endRow,
        IReadOnlyList<SwitchboardCellDto> cells,
        bool placeTerminalBumpers = true)
    {
        var results = new List<(int, int, PlacementResult)>();

        // Sign reduces each axis to one step of -1, 0 or 1. A drag that is neither straight nor at
        // 45° still steps both axes until each reaches its target.
        int deltaCol = Math.Sign(endCol - startCol);
        int deltaRow = Math.Sign(endRow - startRow);
        // A zero-length drag plans nothing.
        if (deltaCol == 0 && deltaRow == 0) return results;

        var direction = DeltaToDirection(deltaCol, deltaRow);

        var startEntity = FindGeometryCell(startCol, startRow, cells);
        if (startEntity is null)
        {
            // Empty start cell — new straight in the draw direction.
            byte newOri = DirectionToOrientation(direction);
            results.Add((startCol, startRow, new PlacementResult(ENTITY_TYPE_STRAIGHT, SwitchboardBand.Road, newOri, ReplacesExisting: false)));
        }
        else if (startEntity.ElementTypeCode == ENTITY_TYPE_STRAIGHT)
        {
            int angleDiff = OrientationAngleDiff(startEntity.Orientation, DirectionToOrientation(direction));

            if (angleDiff == 0 || angleDiff == 4)
            {
                // Same direction — nothing to do.
            }
            else if (angleDiff == 1 || angleDiff == 3)
            {
                // Adjacent perpendicular → turnout or curve.
                if (IsTrackEndOnSideOf(startEntity, startCol, startRow, direction, cells))
                {
                    // For the start cell the branch leaves in the draw direction itself, so no
                    // Opposite is taken here, unlike the end cell in Decide.
                    var curveStart = ResolveCurve(startEntity.Orientation, direction);
                    if (curveStart is not null)
                        results.Add((startCol, startRow, curveStart));
                    else
                    {
                        var turnoutStart = ResolveTurnout(startEntity, direction);
                        if (turnoutStart is not null)
                            results.Add((startCol, startRow, turnoutStart));
                    }
                }
                else
                {
                    var turnoutStart = ResolveTurnout(startEntity, direction);
                    if (turnoutStart is not null)
                        results.Add((startCol, startRow, turnoutStart));
                }
            }
            else
            {
                // Perpendicular (angleDiff=2) — turnout.
                var turnoutStart = ResolveTurnout(startEntity, direction);
                if (turnoutStart is not null)
                    results.Add((startCol, startRow, turnoutStart));
            }
        }
        else if (startEntity.ElementTypeCode == ENTITY_TYPE_STUB)
        {
            // The stub's orientation is folded to 0-3 so it is on the same scale as the folded
            // draw orientation before the two are compared.
            var bumperOri = (byte)(startEntity.Orientation % 4);
            byte newOri = DirectionToOrientation(direction);
            int angleDiff = OrientationAngleDiff(bumperOri, newOri);

            if (angleDiff == 0 || angleDiff == 4)
            {
                // Stub behind us — start a real track in the draw direction.
                results.Add((startCol, startRow, new PlacementResult(ENTITY_TYPE_STRAIGHT, SwitchboardBand.Road, newOri, ReplacesExisting: true)));
            }
            else if (angleDiff == 1 || angleDiff == 3)
            {
                // Angled off the stub — try a curve, otherwise replace the
                // stub with a straight in the drag direction.
                var curveStart = ResolveCurve(bumperOri, direction);
                if (curveStart is not null)
                {
                    results.Add((startCol, startRow, curveStart));
                }
                else
                {
                    results.Add((startCol, startRow, new PlacementResult(ENTITY_TYPE_STRAIGHT, SwitchboardBand.Road, newOri, ReplacesExisting: true)));
                }
            }
            else
            {
                // Perpendicular (angleDiff=2) — replace stub with new straight.
                results.Add((startCol, startRow, new PlacementResult(ENTITY_TYPE_STRAIGHT, SwitchboardBand.Road, newOri, ReplacesExisting: true)));
            }
        }

        // Mid + end cells.
        int cc = startCol + deltaCol, rr = startRow + deltaRow;
        // Each axis stops once it reaches its target, so the loop always ends at the end cell. The
        // end cell is left for the Decide call below, with isEndCell set.
        while (cc != endCol || rr != endRow)
        {
            var midResult = Decide(cc, rr, direction, isEndCell: false, cells);
            if (midResult is not null)
                results.Add((cc, rr, midResult));
            if (cc != endCol) cc += deltaCol;
            if (rr != endRow) rr += deltaRow;
        }

        // Only the end cell is decided with isEndCell true, so only it can become a curve or a
        // turnout off a straight.
        var endResult = Decide(endCol, endRow, direction, isEndCell: true, cells);
        if (endResult is not null)
            results.Add((endCol, endRow, endResult));

        // Stubs are applied last because they rewrite results that are already planned.
        if (placeTerminalBumpers)
            AddTerminalBumpers(results, startCol, startRow, endCol, endRow, deltaCol, deltaRow, cells);

        return results;
    }

    // ── Private helpers ───────────────────────────────────────────────

    private static SwitchboardCellDto? FindGeometryCell(int col, int row, IReadOnlyList<SwitchboardCellDto> cells)
    {
        for (int i = 0; i < cells.Count; i++)
        {
            var c = cells[i];
            // The first match wins. Cells in Block or higher bands are skipped, so a block over a
            // cell does not count as track.
            if (c.Col == col && c.Row == row && IsGeometryBand(c.Band))
                return c;
        }
        return null;
    }

    /// <summary>
    /// Geometry bands participate in track connectivity: every band below Block.
    /// </summary>
    private static bool IsGeometryBand(SwitchboardBand band)
        => band < SwitchboardBand.Block;

    /// <summary>
    /// Returns true if there is a track end on the given side of the cell.
    /// Straight cell at orientation N has track ends at N and N+4.
    /// The end on the "drawDirection side" is whichever is closer to drawDirection.
    /// If no neighbor exists in that direction, the track end is exposed.
    /// </summary>
    private bool IsTrackEndOnSideOf(
        SwitchboardCellDto existing,
        int col, int row,
        CellDirection direction,
        IReadOnlyList<SwitchboardCellDto> cells)
    {
        int ori = existing.Orientation;
        // Two track ends: ori and ori + 4 (mod 8).
        var end1 = (CellDirection)((ori + 4) % 8);
        var end2 = (CellDirection)((ori + 0) % 8);

        // Which end is closer to the draw direction?
        int diff1 = DirectionDiff(end1, direction);
        int diff2 = DirectionDiff(end2, direction);
        var sideEnd = diff1 <= diff2 ? end1 : end2;
        var (dCol, dRow) = ConnectionTable.DirectionOffset(sideEnd);

        // Exposed if no cell in that direction.
        return FindGeometryCell(col + dCol, row + dRow, cells) is null;
    }

    /// <summary>Returns true if there's a neighbor in the given direction.</summary>
    private bool HasNeighborInDirection(int col, int row, CellDirection dir, IReadOnlyList<SwitchboardCellDto> cells)
    {
        var (dCol, dRow) = ConnectionTable.DirectionOffset(dir);
        return FindGeometryCell(col + dCol, row + dRow, cells) is not null;
    }

    /// <summary>
    /// Handle placing a track onto a buffer stop cell.
    ///
    /// An axis-aligned stop reached diagonally at the end of a draw becomes a
    /// curve where one fits; in every other case the stop is replaced by a
    /// straight in the draw direction.
    /// </summary>
    private PlacementResult HandleBumperCell(
        SwitchboardCellDto existing,
        CellDirection drawDirection,
        byte drawOrientation,
        bool isEndCell,
        IReadOnlyList<SwitchboardCellDto> cells)
    {
        bool existingAxisAligned = IsAxisAligned(existing.Orientation);
        bool drawDiagonal = !IsAxisAligned(drawOrientation);

        // Convert the stub into a curve only at the end cell of a draw, so
        // stubs in the interior of a freshly drawn run are not turned into
        // corners mid-stream.
        if (isEndCell && existingAxisAligned && drawDiagonal)
        {
            // The draw arrives from the opposite side, so the curve has to open toward
            // Opposite(drawDirection), not toward the draw direction.
            var converted = ResolveCurve(existing.Orientation, ConnectionTable.Opposite(drawDirection));
            if (converted is not null)
                return converted;
        }

        // Fallback: replace the stub with a straight in the draw direction.
        return new PlacementResult(ENTITY_TYPE_STRAIGHT, SwitchboardBand.Road, drawOrientation, ReplacesExisting: true);
    }

    private PlacementResult? HandleStraightCell(
        SwitchboardCellDto existing,
        int col, int row,
        CellDirection drawDirection,
        byte drawOrientation,
        bool isEndCell,
        IReadOnlyList<SwitchboardCellDto> cells)
    {
        int angleDiff = OrientationAngleDiff(existing.Orientation, drawOrientation);

        if (angleDiff == 0 || angleDiff == 4)
            return null; // Same direction — already track.

        // End cell: possible to get turnout or curve if perpendicular.
        if (isEndCell && (angleDiff == 1 || angleDiff == 3))
        {
            // Check if this is a track END (not a passthrough).
            var branchDirection = ConnectionTable.Opposite(drawDirection);
            if (IsTrackEndOnSideOf(existing, col, row, branchDirection, cells))
            {
                // Track end: try curve first, then turnout.
                var curveResult = ResolveCurve(existing.Orientation, branchDirection);
                // If no curve rotation joins the two directions, a turnout on the same branch is
                // placed instead, so an end cell off a straight never comes back null.
                return curveResult ?? ResolveTurnout(existing, branchDirection);
            }

            // Not a track end: passthrough → turnout.
            return ResolveTurnout(existing, ConnectionTable.Opposite(drawDirection));
        }

        // Adjacent perpendicular: crossing-perpendicular (90°).
        // Diagonal (angleDiff == 1 or 3): diamond-crossing.
        if (angleDiff == 2)
        {
            // Math.Min makes the result the same whichever of the two straights was drawn first.
            return new PlacementResult(
                "crossing-perpendicular", SwitchboardBand.Crossing,
                Math.Min(existing.Orientation, drawOrientation), ReplacesExisting: true);
        }
        if (angleDiff == 1 || angleDiff == 3)
        {
            return new PlacementResult(
                "diamond-crossing", SwitchboardBand.Crossing,
                ResolveDiamondCrossingOrientation(existing.Orientation, drawOrientation),
                ReplacesExisting: true);
        }

        return null;
    }

    /// <summary>
    /// Determines the turnout for a draw direction relative to the existing track.
    ///
    /// The through direction is whichever of the two track ends of the existing
    /// cell is closer to the draw direction; the branch goes left or right of it.
    /// </summary>
    private PlacementResult? ResolveTurnout(
        SwitchboardCellDto existingTrack,
        CellDirection drawDirection)
    {
        // Two possible track directions: ori or ori+4.
        var track1 = (CellDirection)((existingTrack.Orientation + 4) % 8);
        var track2 = (CellDirection)((existingTrack.Orientation + 0) % 8);

        int diff1 = DirectionDiff(track1, drawDirection);
        int diff2 = DirectionDiff(track2, drawDirection);
        // Ties go to track2 (the orientation itself), unlike IsTrackEndOnSideOf, where ties go to
        // ori + 4. Example: orientation 2 with draw 3 gives ends 6 and 2, diffs 3 and 1, so the
        // through direction is 2.
        var through = diff2 <= diff1 ? track2 : track1;

        // Determine left or right from the main track's perspective.
        int dirDiff = ((int)drawDirection - (int)through + 8) % 8;
        // The clockwise offset from the through direction picks the hand. In the example, (3 - 2 +
        // 8) % 8 = 1, which is at most 4, so turnout-right with orientation 2.
        string typeCode = dirDiff <= 4 ? ENTITY_TYPE_TURNOUT_RIGHT : ENTITY_TYPE_TURNOUT_LEFT;

        const SwitchboardBand band = SwitchboardBand.Turnout;
        byte ori = (byte)((int)through % 8);

        return new PlacementResult(typeCode, band, ori, ReplacesExisting: true);
    }

    /// <summary>
    /// Finds a curve connecting the branch direction to a track end of the existing cell.
    /// </summary>
    private PlacementResult? ResolveCurve(byte existingOrientation, CellDirection branchDirection)
    {
        // Two track directions of the existing cell.
        var track1 = (CellDirection)((existingOrientation + 4) % 8);
        var track2 = (CellDirection)((existingOrientation + 0) % 8);

        // For all 8 possible curve rotations, find the one whose two ends
        // join the branch direction and a track end.
        for (int i = 0; i < 8; i++)
        {
            // A curve at rotation i has its ends at i + 4 and i + 7 (mod 8). Example: existing
            // orientation 0 with branch 7: i = 0 gives ends 4 and 7, and 4 is a track end, so the
            // result is curve 0. The lowest matching rotation wins.
            var endDir = (CellDirection)((i + 4) % 8);
            var otherEndDir = (CellDirection)((i + 7) % 8);

            bool hasBranchAtOne = endDir == branchDirection;
            bool hasBranchAtOther = otherEndDir == branchDirection;
            bool oneIsTrackEnd = endDir == track1 || endDir == track2;
            bool otherIsTrackEnd = otherEndDir == track1 || otherEndDir == track2;

            // One end uses the branch direction; the other end is a track end.
            if ((hasBranchAtOne && otherIsTrackEnd) || (hasBranchAtOther && oneIsTrackEnd))
            {
                return new PlacementResult("curve", SwitchboardBand.Road, (byte)i, ReplacesExisting: true);
            }
        }

        return null;
    }

    /// <summary>
    /// Turns the last planned cell and the first new straight into stubs when
    /// no existing track continues beyond them.
    /// </summary>
    private void AddTerminalBumpers(
        List<(int Col, int Row, PlacementResult Result)> results,
        int startCol, int startRow, int endCol, int endRow,
        int deltaCol, int deltaRow,
        IReadOnlyList<SwitchboardCellDto> cells)
    {
        if (results.Count == 0) return;

        var drawDirection = DeltaToDirection(deltaCol, deltaRow);
        var opposite = ConnectionTable.Opposite(drawDirection);
        // Unlike DirectionToOrientation, this keeps the full 0-7 value, because a stub faces one
        // way, not along an axis.
        byte drawOrientation = (byte)drawDirection;
        byte opposingOrientation = (byte)opposite;

        // Last planned cell: if it's a straight with no track beyond it in the
        // draw direction, it becomes a stub facing the draw direction.
        var lastCell = results[results.Count - 1];
        // Only a straight can become the closing stub. A curve, turnout or crossing planned at the
        // end is kept.
        if (lastCell.Result.ElementTypeCode == ENTITY_TYPE_STRAIGHT)
        {
            var (lastDCol, lastDRow) = ConnectionTable.DirectionOffset(drawDirection);
            bool hasTrackOnDrawSide = FindGeometryCell(lastCell.Col + lastDCol, lastCell.Row + lastDRow, cells) is not null;
            if (!hasTrackOnDrawSide)
            {
                // ReplacesExisting is carried over so that a straight that replaced a stub still
                // replaces it.
                results[results.Count - 1] = (lastCell.Col, lastCell.Row, new PlacementResult(ENTITY_TYPE_STUB, SwitchboardBand.Road, drawOrientation, ReplacesExisting: lastCell.Result.ReplacesExisting));
            }
        }

        // First new straight in the list: if there's no track behind it, it
        // becomes a stub facing against the draw direction.
        var firstStraight = results.FirstOrDefault(r => r.Result.ElementTypeCode == ENTITY_TYPE_STRAIGHT && !r.Result.ReplacesExisting);

        // When nothing matches, FirstOrDefault gives the default tuple: Col 0, Row 0 and a null
        // Result. A real match always has a non-null Result, so a straight at (0, 0) still passes.
        if (firstStraight.Col != 0 || firstStraight.Row != 0 || firstStraight.Result is not null)
        {
            var (firstDCol, firstDRow) = ConnectionTable.DirectionOffset(opposite);
            bool hasTrackBehind = FindGeometryCell(
                firstStraight.Col + firstDCol,
                firstStraight.Row + firstDRow,
                cells) is not null;

            if (!hasTrackBehind)
            {
                // IndexOf compares tuple values, and the record PlacementResult compares by value,
                // so this finds the entry that was just matched. It may already have been made a
                // stub by the step above, in which case the index is -1 and nothing changes.
                int index = results.IndexOf(firstStraight);
                if (index >= 0)
                    results[index] = (firstStraight.Col, firstStraight.Row, new PlacementResult(ENTITY_TYPE_STUB, SwitchboardBand.Road, opposingOrientation, ReplacesExisting: false));
            }
        }
    }

    // ── Static conversions ────────────────────────────────────────────

    /// <summary>
    /// Converts a CellDirection (8-way) to an orientation byte (0-3);
    /// a direction and its opposite share one orientation.
    /// </summary>
    public static byte DirectionToOrientation(CellDirection dir) => (byte)((int)dir % 4);

    /// <summary>
    /// Circular distance between two orientations on the 0-7 ring (0-4).
    /// </summary>
    public static int OrientationAngleDiff(int ori1, int ori2)
    {
        // With 0-3 inputs, the result here is 0-3. Example: orientations 0 and 3 give 3, not 1.
        int diff = Math.Abs(ori1 - ori2) % 8;
        if (diff > 4) diff = 8 - diff;
        return diff;
    }

    /// <summary>Circular distance between two CellDirections on the 0-7 ring.</summary>
    private static int DirectionDiff(CellDirection a, CellDirection b)
    {
        int diff = Math.Abs((int)a - (int)b) % 8;
        return diff <= 4 ? diff : 8 - diff;
    }

    /// <summary>Maps a single-step delta (Sign(d) per axis) to a CellDirection.</summary>
    public static CellDirection DeltaToDirection(int deltaCol, int deltaRow) => (deltaCol, deltaRow) switch
    {
        (-1,  0) => CellDirection.Left,
        ( 1,  0) => CellDirection.Right,
        ( 0, -1) => CellDirection.Up,
        ( 0,  1) => CellDirection.Down,
        (-1, -1) => CellDirection.LeftUp,
        ( 1, -1) => CellDirection.RightUp,
        (-1,  1) => CellDirection.LeftDown,
        ( 1,  1) => CellDirection.RightDown,
        _ => CellDirection.Right,
    };

    /// <summary>True if the orientation is even (axis-aligned).</summary>
    private static bool IsAxisAligned(byte orientation) => (orientation % 2) == 0;

    /// <summary>
    /// DiamondCrossing carries ONE orientation. It is the axis-aligned
    /// orientation of the pair, plus one when exactly one of "axis is 0" and
    /// "diagonal is 3" holds (so 0 with 3 stays 0).
    /// </summary>
    internal static byte ResolveDiamondCrossingOrientation(byte oriA, byte oriB)
    {
        // The caller passes one even and one odd orientation. If both were even, oriB would be
        // taken as the diagonal.
        byte axis, diagonal;
        if (IsAxisAligned(oriA))
        {
            axis = oriA;
            diagonal = oriB;
        }
        else
        {
            axis = oriB;
            diagonal = oriA;
        }

        // Examples: axis 0 with diagonal 1 gives 1; axis 2 with diagonal 3 gives 3; axis 0 with
        // diagonal 3 gives 0.
        bool stepUp = (axis == 0) ^ (diagonal == 3);
        return (byte)(axis + (stepUp ? 1 : 0));
    }

    // ─── Block placement ─────────────────────────────────────────────────

    private const int BLOCK_ORIENTATION = 0;

    /// <summary>
    /// Plan a track-block placement starting at (startCol, row) spanning
    /// spanWidth cells horizontally. Returns null if the span is empty or a
    /// block already starts at that cell. The result lists the geometry cells
    /// lying under the span.
    /// </summary>
    public BlockPlacementResult? PlanBlockPlacement(
        int startCol, int row, int spanWidth,
        IReadOnlyList<SwitchboardCellDto> cells)
    {
        // A zero or negative width plans nothing.
        if (spanWidth < 1) return null;
        // Reject if a block already starts at this cell.
        var occupiedExisting = cells.FirstOrDefault(c =>
            c.Band == SwitchboardBand.Block && c.Row == row && c.Col == startCol);
        if (occupiedExisting is not null) return null;

        var geometryCells = new List<(int Col, int Row)>();
        // Cells with no geometry inside the span are skipped, so the list can be shorter than
        // spanWidth, or empty.
        for (int c = startCol; c < startCol + spanWidth; c++)
        {
            if (FindGeometryCell(c, row, cells) is not null)
                geometryCells.Add((c, row));
        }
        return new BlockPlacementResult(
            Col: startCol,
            Row: row,
            SpanWidth: spanWidth,
            Orientation: BLOCK_ORIENTATION,
            UnderlyingGeometryCells: geometryCells);
    }

    /// <summary>
    /// Returns the geometry cells lying within the given block span.
    /// </summary>
    public List<(int Col, int Row)> ComputeBlockSegmentCells(
        int startCol, int row, int newSpanWidth,
        IReadOnlyList<SwitchboardCellDto> cells)
    {
        var result = new List<(int Col, int Row)>();
        // A width of 0 or less gives an empty list, not null as in PlanBlockPlacement.
        for (int c = startCol; c < startCol + newSpanWidth; c++)
        {
            if (FindGeometryCell(c, row, cells) is not null)
                result.Add((c, row));
        }
        return result;
    }

    public record PlacementResult(
        string ElementTypeCode,
        SwitchboardBand Band,
        byte Orientation,
        bool ReplacesExisting);

    /// <summary>
    /// Result of a block placement plan: the span and the geometry cells under it.
    /// </summary>
    public record BlockPlacementResult(
        int Col,
        int Row,
        int SpanWidth,
        byte Orientation,
        List<(int Col, int Row)> UnderlyingGeometryCells);

    /// <summary>
    /// Preview classification returned by <see cref="GetPreviewKind"/>.
    /// </summary>
    public enum CellPreviewKind
    {
        /// <summary>Empty cell — normal straight-line preview.</summary>
        NewStraight,
        /// <summary>Draw passes through a mid-range cell.</summary>
        Crossing,
        /// <summary>Draw is a turnout off the cell.</summary>
        Turnout,
        /// <summary>Draw forms a curve.</summary>
        Curve,
        /// <summary>Draw terminates here (bumper end).</summary>
        Bumper,
        /// <summary>No visible change.</summary>
        NoOp,
    }
}
