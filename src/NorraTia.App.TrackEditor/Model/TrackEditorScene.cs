/*
 * Keeps a fixed-size grid of editor cells, per-cell dynamic state (turnout, signal, occupancy),
 * the selection, hover and highlight sets, and an undo/redo history. PlaceCells, DeleteSelected,
 * ToggleTurnout and CycleSignal record their changes as redo/undo closure pairs. SetCell,
 * ApplyCells and RemoveCells change the grid directly and leave no history. Each path that fills
 * or empties a slot adjusts CellCount, so it stays equal to the number of occupied slots.
 * ContextFor combines a cell's state with selection, hover and mode as render input. Two factories
 * build a scene from a stored model or from a generated sample layout.
 */
using NorraTia.Application.RailCommand.CellRendering;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.TrackEditor.Model;

public sealed class TrackEditorScene
{
    /// <summary>
    /// Indexed [row, col]; a null entry is an empty slot.
    /// </summary>
    private readonly EditorCell?[,] _grid;
    /// <summary>
    /// Dynamic state lives apart from the cells and is keyed by coordinate. A missing key reads as
    /// the default value through StateAt.
    /// </summary>
    private readonly Dictionary<(int Row, int Col), CellDynamicState> _state = new();
    private readonly EditHistory _history = new();

    /// <summary>
    /// SelectOnly and ToggleSelect add only occupied coordinates, but callers can also add to the
    /// set directly.
    /// </summary>
    public HashSet<(int, int)> Selected { get; } = new();
    public HashSet<(int, int)> RouteHighlight { get; } = new();
    public HashSet<(int, int)> ValidationFlags { get; } = new();

    public TrackEditorScene(int rows, int cols, int cellSize = 24)
    {
        if (rows <= 0) throw new ArgumentOutOfRangeException(nameof(rows));
        if (cols <= 0) throw new ArgumentOutOfRangeException(nameof(cols));
        if (cellSize <= 0) throw new ArgumentOutOfRangeException(nameof(cellSize));

        Rows = rows;
        Cols = cols;
        CellSize = cellSize;
        _grid = new EditorCell?[rows, cols];
    }

    public int Rows { get; }
    public int Cols { get; }
    public int CellSize { get; }
    public int CellCount { get; private set; }
    public SwitchboardDisplayMode Mode { get; set; }
    public (int Row, int Col)? Hover { get; set; }

    public bool CanUndo => _history.CanUndo;
    public bool CanRedo => _history.CanRedo;

    public EditorCell? CellAt(int row, int col)
    {
        // Casting to uint folds the negative check into the upper-bound check: -1 becomes
        // 4294967295, which is never below Rows.
        if ((uint)row >= (uint)Rows || (uint)col >= (uint)Cols)
            return null;
        return _grid[row, col];
    }

    public CellDynamicState StateAt(int row, int col) =>
        _state.TryGetValue((row, col), out var state) ? state : default;

    /// <summary>
    /// Yields occupied cells in row-major order and skips empty slots.
    /// </summary>
    public IEnumerable<EditorCell> AllCells()
    {
        for (var row = 0; row < Rows; row++)
        {
            for (var col = 0; col < Cols; col++)
            {
                if (_grid[row, col] is { } cell)
                    yield return cell;
            }
        }
    }

    /// <summary>Places the cells that lie inside the grid as one undoable edit.</summary>
    public void PlaceCells(IReadOnlyList<EditorCell> cells)
    {
        if (cells == null || cells.Count == 0)
            return;

        // Cells outside the grid are dropped before anything is captured. If none remain, no
        // history entry is pushed.
        var applied = new List<EditorCell>(cells.Count);
        foreach (var c in cells)
            if (c.Row >= 0 && c.Col >= 0 && c.Row < Rows && c.Col < Cols)
                applied.Add(c);
        if (applied.Count == 0)
            return;

        // The previous occupants are captured before Push runs the redo. If two input cells share
        // a coordinate, both entries record the original occupant, so undo still restores it.
        var prior = new (int Row, int Col, EditorCell? Cell)[applied.Count];
        for (var i = 0; i < applied.Count; i++)
        {
            prior[i] = (applied[i].Row, applied[i].Col, _grid[applied[i].Row, applied[i].Col]);
        }

        // Push runs the redo at once, so the cells are placed now, and any pending redo entries
        // are discarded.
        _history.Push(
            redo: () =>
            {
                foreach (var c in applied)
                    SetCell(in c);
            },
            undo: () =>
            {
                // A slot that was occupied gets its old cell back. Because SetCell is called
                // without state, the state entry already there is kept. A slot that was empty is
                // cleared, and its state is removed.
                foreach (var (r, pc, priorCell) in prior)
                {
                    if (priorCell is { } c)
                        SetCell(in c);
                    else
                    {
                        // CellCount drops only when the slot is actually occupied, which keeps the
                        // count exact.
                        if (_grid[r, pc] != null)
                            CellCount--;
                        _grid[r, pc] = null;
                        _state.Remove((r, pc));
                    }
                }
            });
    }

    /// <summary>
    /// Reads the current state, selection and hover for the cell. The control, display and gate
    /// fields are always passed as null.
    /// </summary>
    public CellRenderContext ContextFor(in EditorCell cell)
    {
        var state = StateAt(cell.Row, cell.Col);
        var isSelected = Selected.Contains((cell.Row, cell.Col));
        var isHover = Hover is { } h && h.Row == cell.Row && h.Col == cell.Col;
        return new CellRenderContext(
            Mode: Mode,
            IsSelected: isSelected,
            IsHovered: isHover,
            TurnoutState: state.Turnout,
            SignalAspect: state.Signal,
            BlockOccupancy: state.Occupancy,
            ControlState: null,
            DisplayValue: null,
            GatePosition: null,
            CellSize: CellSize);
    }

    /// <summary>
    /// Does no bounds check, so out-of-range coordinates throw from the array access. A null state
    /// leaves any existing state entry untouched.
    /// </summary>
    public void SetCell(in EditorCell cell, CellDynamicState? state = null)
    {
        var existed = _grid[cell.Row, cell.Col] != null;
        _grid[cell.Row, cell.Col] = cell;
        if (!existed)
            CellCount++;
        if (state is { } s)
            _state[(cell.Row, cell.Col)] = s;
    }

    /// <summary>Applies cells without recording undo history.</summary>
    public void ApplyCells(IReadOnlyList<EditorCell> cells)
    {
        if (cells == null)
            return;
        foreach (var c in cells)
        {
            // Cells outside the grid are skipped silently, as in PlaceCells, but no undo entry is
            // recorded.
            if (c.Row < 0 || c.Col < 0 || c.Row >= Rows || c.Col >= Cols)
                continue;
            SetCell(in c);
        }
    }

    public void RemoveCells(IReadOnlyList<(int Row, int Col)> coords)
    {
        if (coords == null)
            return;
        foreach (var (r, c) in coords)
        {
            if ((uint)r >= (uint)Rows || (uint)c >= (uint)Cols)
                continue;
            // Removal also clears the coordinate's state and selection, so none of them points at
            // an empty slot.
            if (_grid[r, c] != null)
                CellCount--;
            _grid[r, c] = null;
            _state.Remove((r, c));
            Selected.Remove((r, c));
        }
    }

    public void ClearSelection() => Selected.Clear();

    public void SelectOnly(int row, int col)
    {
        // The selection is cleared even when the target is empty, which leaves nothing selected.
        Selected.Clear();
        if (CellAt(row, col) != null)
            Selected.Add((row, col));
    }

    public void ToggleSelect(int row, int col)
    {
        if (CellAt(row, col) == null)
            return;
        // Remove returns false when the coordinate is absent, so this one call decides whether to
        // deselect or select.
        if (!Selected.Remove((row, col)))
            Selected.Add((row, col));
    }

    public void DeleteSelected()
    {
        if (Selected.Count == 0)
            return;

        // Each cell is snapshotted with its state so that undo can restore both.
        var removed = new List<(EditorCell Cell, CellDynamicState State)>();
        foreach (var (row, col) in Selected)
        {
            if (_grid[row, col] is { } cell)
                removed.Add((cell, StateAt(row, col)));
        }

        if (removed.Count == 0)
            return;

        // The coordinates are copied now, so a later redo removes the same slots even if the
        // selection has changed since. Empty coordinates in the copy do nothing.
        var coords = new List<(int Row, int Col)>(Selected);
        _history.Push(
            redo: () =>
            {
                foreach (var (row, col) in coords)
                {
                    if (_grid[row, col] != null)
                        CellCount--;
                    _grid[row, col] = null;
                    _state.Remove((row, col));
                    Selected.Remove((row, col));
                }
            },
            undo: () =>
            {
                // The cells and their states come back, but the selection does not.
                foreach (var (cell, state) in removed)
                    SetCell(in cell, state);
            });
    }

    public bool ToggleTurnout(int row, int col)
    {
        // Only occupied Switching-band cells respond. Anything else returns false and records no
        // history.
        if (CellAt(row, col) is not { Band: SwitchboardBand.Switching })
            return false;
        var before = StateAt(row, col);
        // Normal flips to Reverse, and every other value becomes Normal.
        var next = before.Turnout == TurnoutPosition.Normal ? TurnoutPosition.Reverse : TurnoutPosition.Normal;
        _history.Push(
            redo: () => _state[(row, col)] = before with { Turnout = next },
            undo: () => _state[(row, col)] = before);
        return true;
    }

    public bool CycleSignal(int row, int col)
    {
        if (CellAt(row, col) is not { Band: SwitchboardBand.Signals })
            return false;
        var before = StateAt(row, col);
        // A missing aspect counts as Stop, so the first cycle yields Approach. The full cycle is
        // Stop → Approach → Clear → Stop.
        var aspect = before.Signal ?? SignalAspect.Stop;
        var next = aspect switch
        {
            SignalAspect.Stop => SignalAspect.Approach,
            SignalAspect.Approach => SignalAspect.Clear,
            _ => SignalAspect.Stop
        };
        _history.Push(
            redo: () => _state[(row, col)] = before with { Signal = next },
            undo: () => _state[(row, col)] = before);
        return true;
    }

    public void Undo() => _history.Undo();
    public void Redo() => _history.Redo();

    /// <summary>
    /// Row goes in bytes 0–3, column in bytes 4–7, a fixed marker in byte 8, and zeros after that.
    /// Each coordinate therefore gets its own repeatable id. The integer byte order follows the
    /// machine's endianness.
    /// </summary>
    private static Guid CellGuid(int row, int col)
    {
        Span<byte> b = stackalloc byte[16];
        BitConverter.TryWriteBytes(b[..4], row);
        BitConverter.TryWriteBytes(b[4..8], col);
        b[8] = (byte)'B';
        return new Guid(b);
    }

    /// <summary>Synthetic 50×40 mixed scene with sample route highlights and validation flags.</summary>
    public static TrackEditorScene CreateSynthetic(int rows = 40, int cols = 50, int cellSize = 24)
    {
        var scene = new TrackEditorScene(rows, cols, cellSize);
        for (var row = 0; row < rows; row++)
        {
            // Rows not divisible by 3 are fully filled with track. Rows 0, 3, 6 and so on are
            // sparse cross rows.
            var isTrackRow = (row % 3) != 0;
            for (var col = 0; col < cols; col++)
            {
                if (isTrackRow)
                {
                    var orient = (byte)0;
                    CellDynamicState? state = null;
                    SwitchboardBand band;
                    string code;
                    if (col == 0)
                    {
                        band = SwitchboardBand.Track;
                        code = "curve";
                    }
                    else if (col == cols - 1)
                    {
                        band = SwitchboardBand.Track;
                        code = "stub";
                    }
                    else if ((col + row) % 9 == 0)
                    {
                        band = SwitchboardBand.Switching;
                        code = (col / 9) % 2 == 0 ? "turnout-right" : "turnout-left";
                        state = new CellDynamicState(Turnout: TurnoutPosition.Normal);
                    }
                    else
                    {
                        band = SwitchboardBand.Track;
                        code = "straight";
                    }

                    scene.SetCell(new EditorCell(CellGuid(row, col), row, col, band, code, orient), state);
                }
                else if ((col % 6) == 3)
                {
                    scene.SetCell(new EditorCell(CellGuid(row, col), row, col, SwitchboardBand.Track, "straight", 2));
                }
                else if ((col + row) % 11 == 0)
                {
                    scene.SetCell(
                        new EditorCell(CellGuid(row, col), row, col, SwitchboardBand.Signals, "signal-3-aspect", 0),
                        new CellDynamicState(Signal: SignalAspect.Stop));
                }
                else if ((col * 5 + row) % 13 == 0)
                {
                    scene.SetCell(
                        new EditorCell(CellGuid(row, col), row, col, SwitchboardBand.Blocks, "block", 0),
                        new CellDynamicState(Occupancy: (col & 1) == 0 ? BlockOccupancy.Occupied : BlockOccupancy.Unoccupied));
                }
            }
        }

        // Zigzags across rows 1 and 2, using row 1 for even columns and row 2 for odd ones, from
        // column 4 up to column 23 or the last column. Only occupied cells are highlighted.
        for (var col = 4; col < Math.Min(cols, 24); col++)
        {
            var row = 1 + (col % 2);
            if (scene.CellAt(row, col) != null)
                scene.RouteHighlight.Add((row, col));
        }

        // A flag is added only if the coordinate is occupied, so small scenes get no flags on
        // empty or out-of-range slots.
        if (scene.CellAt(1, 9) != null)
            scene.ValidationFlags.Add((1, 9));
        if (scene.CellAt(2, 18) != null)
            scene.ValidationFlags.Add((2, 18));

        return scene;
    }

    /// <summary>Builds a scene from a stored layout model, skipping cells outside the grid.</summary>
    public static TrackEditorScene FromModel(EditorSceneModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        // Dimensions are clamped to at least 1 and a non-positive cell size falls back to 24, so a
        // bad model cannot make the constructor throw.
        var rows = Math.Max(1, model.Rows);
        var cols = Math.Max(1, model.Cols);
        var cellSize = model.CellSize > 0 ? model.CellSize : 24;

        var scene = new TrackEditorScene(rows, cols, cellSize);
        foreach (var cm in model.Cells)
        {
            if (cm.Row < 0 || cm.Col < 0 || cm.Row >= rows || cm.Col >= cols)
                continue;

            // A null code becomes an empty string. When stored cells share a coordinate, the later
            // one overwrites the earlier one and CellCount counts the slot once.
            scene.SetCell(new EditorCell(cm.CellId, cm.Row, cm.Col, cm.Band, cm.Code ?? string.Empty, cm.Orientation)
            {
                ElementTypeId = cm.ElementTypeId,
                Elevation = cm.Elevation,
                ZIndex = cm.ZIndex,
                SpanWidth = cm.SpanWidth,
                SpanHeight = cm.SpanHeight,
                IsBlockSegment = cm.IsBlockSegment,
                Name = cm.Name,
                DccAddress = cm.DccAddress,
                TrackClass = cm.TrackClass,
                GraphNodeId = cm.GraphNodeId,
                GraphEdgeId = cm.GraphEdgeId,
                ConfigJson = cm.ConfigJson,
                IsLocked = cm.IsLocked
            });
        }

        return scene;
    }

    /// <summary>
    /// Two stacks of paired actions. Each entry moves between them as it is undone or redone.
    /// </summary>
    private sealed class EditHistory
    {
        private readonly Stack<(Action Redo, Action Undo)> _undo = new();
        private readonly Stack<(Action Redo, Action Undo)> _redo = new();

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;

        public void Push(Action redo, Action undo)
        {
            // The edit is applied before it is recorded, and the redo stack is cleared, so a new
            // edit abandons any undone branch.
            redo();
            _undo.Push((redo, undo));
            _redo.Clear();
        }

        public void Undo()
        {
            if (_undo.Count == 0)
                return;
            // Undoing moves the entry onto the redo stack so that Redo can replay the same
            // closure.
            var e = _undo.Pop();
            e.Undo();
            _redo.Push(e);
        }

        public void Redo()
        {
            if (_redo.Count == 0)
                return;
            var e = _redo.Pop();
            e.Redo();
            _undo.Push(e);
        }
    }
}
