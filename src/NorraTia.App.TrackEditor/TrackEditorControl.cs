/*
 * Paints a grid-based track layout from a scene object and turns pointer and keyboard input into
 * scene changes and outward events. Render pushes the viewport's layout-to-screen transform, draws
 * the grid, every occupied cell in the visible range, the overlays and the two preview ghosts,
 * then adds the marquee and HUD in screen space. Pointer input works as a small state machine: the
 * press picks one of pan, draw, move, marquee or click-select by setting a flag, and move and
 * release check those flags in the same order. Placements, moves, deletes, clipboard work,
 * rotation, save and undo are only raised as events for the host. Selection, hover, turnout flips
 * and signal cycles change the scene directly.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using NorraTia.App.TrackEditor.Editing;
using NorraTia.App.TrackEditor.Model;
using NorraTia.App.TrackEditor.Rendering;
using NorraTia.Application.RailCommand.CellRendering;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.TrackEditor;

/// <summary>
/// The editor's drawing surface. It paints the visible cell range directly from the scene model
/// (no per-cell widget tree); a single <see cref="CellRenderer"/> serves both edit and operational
/// mode. Input is handled here: pointer pan/zoom, click and marquee selection, keyboard editing,
/// and interaction requests raised towards the command pipeline. It also draws a diagnostics HUD.
/// </summary>
public sealed class TrackEditorControl : Control
{
    /// <summary>
    /// The palette is shared: the constructor hands it to the renderer, and this control takes its
    /// own grid, overlay, ghost and HUD brushes and pens from it.
    /// </summary>
    private readonly SchematicPalette _palette = new();
    private readonly CellRenderer _renderer;
    private readonly SceneDrawTool _drawTool = new();

    /// <summary>
    /// The scene and the viewport are always replaced together by the Scene setter, which sizes the
    /// viewport from the scene's rows, columns and cell size.
    /// </summary>
    private TrackEditorScene _scene;
    private TrackEditorViewport _viewport;
    /// <summary>
    /// Fitting is deferred to Render because Bounds is still zero before layout. The flag is set
    /// again on every scene change and cleared after the first frame with a positive size.
    /// </summary>
    private bool _fitPending = true;

    // Pan (middle button, or Alt + left drag).
    private bool _panning;
    /// <summary>
    /// Screen position at the previous pan step; each move pans by the difference from it.
    /// </summary>
    private Point _lastPointer;

    // Marquee selection (left drag on empty area).
    private bool _marquee;
    /// <summary>
    /// Both marquee corners are kept in control coordinates and converted to layout units only in
    /// SelectWithinMarquee.
    /// </summary>
    private Point _marqueeStart;
    private Point _marqueeCurrent;

    // Keyboard cursor.
    private (int Row, int Col) _cursor;

    // Draw gesture: the element being placed and its dragged span.
    private bool _drawing;
    private (int Row, int Col) _drawStart;
    /// <summary>
    /// The draw tool's plan for the current drag, recomputed on every pointer move while drawing;
    /// null when no preview should show.
    /// </summary>
    private IReadOnlyList<EditorPlacement>? _ghost;
    /// <summary>
    /// Identity of the cell last reported through SelectionChanged. Null means "cleared" was last
    /// reported, so a first empty selection raises nothing.
    /// </summary>
    private Guid? _lastRaisedSelection;

    // Move gesture: dragging the current selection by a grid-cell delta.
    private bool _moving;
    private (int Row, int Col) _moveStart;
    private (int Row, int Col) _moveDelta;
    /// <summary>
    /// A snapshot taken at press time, so selection changes during the drag do not alter what
    /// moves.
    /// </summary>
    private IReadOnlyList<EditorCell> _moveCells = Array.Empty<EditorCell>();

    // Frame diagnostics.
    private double _lastFrameMs;
    /// <summary>
    /// Counts only occupied cells that were painted, not empty visible slots.
    /// </summary>
    private int _lastDrawnCells;

    static TrackEditorControl()
    {
        // Focusable by default so that OnKeyDown receives the editing shortcuts.
        FocusableProperty.OverrideDefaultValue<TrackEditorControl>(true);
    }

    public TrackEditorControl()
    {
        // The renderer is built before Scene is assigned. The synthetic scene gives _scene and
        // _viewport values before any frame, so Render never sees them unset.
        _renderer = new CellRenderer(_palette);
        Focusable = true;
        Scene = TrackEditorScene.CreateSynthetic();
    }

    /// <summary>Raised when the operator clicks or activates a cell.</summary>
    public event EventHandler<CellInteractionRequest>? CellInteraction;

    /// <summary>Raised with the committed cells when a draw gesture completes.</summary>
    public event EventHandler<DrawResult>? PlacementRequested;

    /// <summary>Raised when the panel selection changes (null = cleared) — drives the properties panel.</summary>
    public event EventHandler<EditorCell?>? SelectionChanged;

    /// <summary>Raised when the operator deletes the selection.</summary>
    public event EventHandler<IReadOnlyList<EditorCell>>? DeleteRequested;

    /// <summary>Raised when the operator requests undo / redo.</summary>
    public event EventHandler? UndoRequested;
    public event EventHandler? RedoRequested;

    /// <summary>Raised when the operator copies the selection.</summary>
    public event EventHandler<IReadOnlyList<EditorCell>>? CopyRequested;

    /// <summary>Raised when the operator cuts the selection.</summary>
    public event EventHandler<IReadOnlyList<EditorCell>>? CutRequested;

    /// <summary>Raised when the operator pastes the clipboard.</summary>
    public event EventHandler? PasteRequested;

    /// <summary>Raised when the operator duplicates the selection.</summary>
    public event EventHandler<IReadOnlyList<EditorCell>>? DuplicateRequested;

    /// <summary>Raised when the operator drags the selection to a new location.</summary>
    public event EventHandler<MoveGesture>? MoveRequested;

    /// <summary>Raised when the operator saves the layout (Ctrl+S).</summary>
    public event EventHandler? SaveRequested;

    /// <summary>Raised when the operator presses R outside draw mode (rotate the selection in place).</summary>
    public event EventHandler<IReadOnlyList<EditorCell>>? RotateSelectionRequested;

    /// <summary>The allowlisted element the operator is currently placing; null outside draw mode.</summary>
    public ElementTypeView? ArmedElement { get; set; }

    /// <summary>The orientation code applied to placed elements (0–7, cycled with R).</summary>
    public byte ArmedOrientation { get; set; }

    /// <summary>
    /// Draw mode has no flag of its own; setting ArmedElement to null leaves it.
    /// </summary>
    private bool DrawMode => ArmedElement is not null;

    public TrackEditorScene Scene
    {
        get => _scene;
        set
        {
            _scene = value;
            // A new viewport discards the previous zoom and pan, and the fit below recentres on
            // the new layout.
            _viewport = new TrackEditorViewport(value.Rows, value.Cols, value.CellSize);
            _fitPending = true;
            InvalidateVisual();
        }
    }

    /// <summary>Paint the floating diagnostics HUD the operator reads from the surface itself.</summary>
    public bool ShowDiagnostics { get; set; } = true;

    public TrackEditorViewport Viewport => _viewport;

    public double LastFrameMilliseconds => _lastFrameMs;

    public int LastDrawnCells => _lastDrawnCells;

    /// <summary>
    /// ZoomIn and ZoomOut use reciprocal factors, 1.2 and 1/1.2, both anchored at the control's
    /// centre.
    /// </summary>
    public void ZoomIn() => ZoomAtCenter(1.2);

    public void ZoomOut() => ZoomAtCenter(1 / 1.2);

    public void ZoomToFit()
    {
        // Before the first layout pass there is no size to fit to. _fitPending is left alone, so
        // the first Render still fits.
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            return;
        }

        _viewport.ZoomToFit(Bounds.Size);
        InvalidateVisual();
    }

    private void ZoomAtCenter(double factor)
    {
        _viewport.ZoomAt(factor, new Point(Bounds.Width / 2, Bounds.Height / 2));
        InvalidateVisual();
    }

    /// <summary>Switch the scene's display mode.</summary>
    public void SetMode(SwitchboardDisplayMode mode)
    {
        // A mode change only needs a redraw; the renderer reads the mode from each cell's context.
        _scene.Mode = mode;
        InvalidateVisual();
    }

    /// <summary>Request erasing the current selection.</summary>
    public void DeleteSelection()
    {
        // An empty selection raises nothing.
        var cells = SelectedCells();
        if (cells.Count > 0)
        {
            DeleteRequested?.Invoke(this, cells);
        }
    }

    /// <summary>The selected visible cells as edit-form values (for copy/duplicate/delete).</summary>
    private IReadOnlyList<EditorCell> SelectedCells()
    {
        var list = new List<EditorCell>();
        // Selected coordinates with no cell are dropped, so the list can be shorter than
        // _scene.Selected.Count.
        foreach (var (row, col) in _scene.Selected)
        {
            if (_scene.CellAt(row, col) is { } cell)
            {
                list.Add(cell);
            }
        }

        return list;
    }

    /// <summary>Reflect a saved change into the scene without touching the viewport.</summary>
    public void UpdateCell(EditorCell cell)
    {
        // Only the cell is written; zoom, pan and selection stay as they are.
        _scene.SetCell(in cell);
        InvalidateVisual();
    }

    /// <summary>Force a redraw after the host mutates the scene out of band (e.g. track repair).</summary>
    public void Refresh()
    {
        // The host's change may have replaced or removed the selected cell, so the selection
        // identity is checked again before redrawing.
        RaiseSelectionChanged();
        InvalidateVisual();
    }

    /// <summary>Raise <see cref="SelectionChanged"/> only when the single selected cell identity changes.</summary>
    private void RaiseSelectionChanged()
    {
        EditorCell? selected = null;
        // Only a single selection reports a cell. An empty selection or one with several cells
        // reports null, which the properties panel treats as cleared.
        if (_scene.Selected.Count == 1)
        {
            foreach (var (row, col) in _scene.Selected)
            {
                selected = _scene.CellAt(row, col);
                break;
            }
        }

        var id = selected?.CellId;
        // Compared by CellId only. For example, selecting A raises A; Ctrl-adding B raises null;
        // reselecting A alone raises A again. A change to A's contents under the same id raises
        // nothing.
        if (id == _lastRaisedSelection)
        {
            return;
        }

        _lastRaisedSelection = id;
        SelectionChanged?.Invoke(this, selected);
    }

    public void Undo() => UndoRequested?.Invoke(this, EventArgs.Empty);

    public void Redo() => RedoRequested?.Invoke(this, EventArgs.Empty);

    protected override Size MeasureOverride(Size availableSize)
    {
        // Fill the docked canvas area; a fixed intrinsic size would pin the window's layout.
        return new Size(
            double.IsInfinity(availableSize.Width) ? 800 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 600 : availableSize.Height);
    }

    public override void Render(DrawingContext context)
    {
        // The stopwatch times this frame from background to marquee. The HUD is drawn after the
        // time is stored, so its own cost is not included.
        var clock = Stopwatch.StartNew();
        var frame = new Rect(Bounds.Size);
        // The background is filled before the size check, so even a degenerate frame is cleared.
        context.FillRectangle(_palette.Brush("#0b0e14"), frame);

        if (frame.Width <= 0 || frame.Height <= 0)
        {
            return;
        }

        if (_fitPending)
        {
            // Fitting happens here, the first point where a real size is known after a scene
            // change.
            _viewport.ZoomToFit(frame.Size);
            _fitPending = false;
        }

        var range = _viewport.VisibleCells(frame);
        int drawn = 0;
        var cellSize = _scene.CellSize;

        // Inside this block everything is in layout units: cell (row, col) spans col*cellSize to
        // (col+1)*cellSize across and row*cellSize to (row+1)*cellSize down.
        using (context.PushTransform(_viewport.LayoutToScreenMatrix))
        {
            DrawGrid(context, range, cellSize);

            for (int row = range.MinRow; row <= range.MaxRow; row++)
            {
                for (int col = range.MinCol; col <= range.MaxCol; col++)
                {
                    // Empty grid positions are skipped; only the grid lines show there.
                    if (_scene.CellAt(row, col) is not { } cell)
                    {
                        continue;
                    }

                    var ctx = _scene.ContextFor(in cell);
                    // The translation lets the renderer draw in a local 0..cellSize box, and the
                    // clip stops a glyph from spilling into neighbouring cells.
                    using (context.PushTransform(Matrix.CreateTranslation(col * cellSize, row * cellSize)))
                    using (context.PushClip(new Rect(0, 0, cellSize, cellSize)))
                    {
                        if (cell.Orientation != 0)
                        {
                            // A placed orientation: how the element is turned when drawn.
                            var c = cellSize / 2.0;
                            // Rotates about the cell centre: move the centre to the origin,
                            // rotate, move it back. With cellSize 32, c is 16, so a 90° turn keeps
                            // the glyph inside the same 32×32 box.
                            var rotation = Matrix.CreateTranslation(-c, -c)
                                           * Matrix.CreateRotation(cell.RotationDegrees * Math.PI / 180.0)
                                           * Matrix.CreateTranslation(c, c);
                            using (context.PushTransform(rotation))
                            {
                                _renderer.DrawCell(context, in cell, ctx);
                            }
                        }
                        else
                        {
                            _renderer.DrawCell(context, in cell, ctx);
                        }
                    }

                    drawn++;
                }
            }

            // Overlays are drawn after all cells so highlights sit on top, and the ghosts come
            // last so previews are never hidden.
            DrawOverlays(context, range, cellSize);
            DrawGhost(context, cellSize);
            DrawMoveGhost(context, cellSize);
        }

        // Drawn outside the layout transform because the marquee corners are screen coordinates.
        if (_marquee)
        {
            DrawMarquee(context);
        }

        // Stored before the HUD is drawn, so the HUD shows this frame's own numbers.
        _lastFrameMs = clock.Elapsed.TotalMilliseconds;
        _lastDrawnCells = drawn;

        if (ShowDiagnostics)
        {
            DrawHud(context, range);
        }
    }

    private void DrawGrid(DrawingContext context, CellRange range, double cs)
    {
        if (range.IsEmpty)
        {
            return;
        }

        var gridPen = _palette.Pen("#161b26");
        double left = range.MinCol * cs, right = (range.MaxCol + 1) * cs;
        double top = range.MinRow * cs, bottom = (range.MaxRow + 1) * cs;

        // Lines run to MaxCol+1 to close the last column. A visible range of columns 2..4 draws
        // vertical lines at 2, 3, 4 and 5, four lines in all.
        for (int col = range.MinCol; col <= range.MaxCol + 1; col++)
        {
            double x = col * cs;
            context.DrawLine(gridPen, new Point(x, top), new Point(x, bottom));
        }

        for (int row = range.MinRow; row <= range.MaxRow + 1; row++)
        {
            double y = row * cs;
            context.DrawLine(gridPen, new Point(left, y), new Point(right, y));
        }
    }

    private void DrawOverlays(DrawingContext context, CellRange range, double cs)
    {
        // Route highlight, hover, selection and validation flags are each limited to the visible
        // range, so off-screen entries cost nothing.
        var routeBrush = _palette.Translucent("#cccc44", 40);
        foreach (var (row, col) in _scene.RouteHighlight)
        {
            if (!range.Contains(row, col))
            {
                continue;
            }

            context.FillRectangle(routeBrush, new Rect(col * cs, row * cs, cs, cs));
        }

        // Hover is (row, col), so Item2 gives the x offset and Item1 the y offset.
        if (_scene.Hover is { } hover && range.Contains(hover.Item1, hover.Item2))
        {
            context.DrawRectangle(null, _palette.Pen("#6ab0ff", 1.5), new Rect(hover.Item2 * cs, hover.Item1 * cs, cs, cs));
        }

        var selectedBrush = _palette.Translucent("#4488ff", 28);
        var selectedPen = _palette.Pen("#4488ff", 2);
        foreach (var (row, col) in _scene.Selected)
        {
            if (!range.Contains(row, col))
            {
                continue;
            }

            context.DrawRectangle(selectedBrush, selectedPen, new Rect(col * cs, row * cs, cs, cs));
        }

        var flagBrush = _palette.Brush("#ff5555");
        foreach (var (row, col) in _scene.ValidationFlags)
        {
            if (!range.Contains(row, col))
            {
                continue;
            }

            // A restrained error marker: a small red triangle in the cell's corner, not a border.
            double x = col * cs, y = row * cs, s = cs * 0.32;
            var marker = new StreamGeometry();
            using (var g = marker.Open())
            {
                g.BeginFigure(new Point(x, y), isFilled: true);
                g.LineTo(new Point(x + s, y));
                g.LineTo(new Point(x, y + s));
                g.EndFigure(true);
            }

            context.DrawGeometry(flagBrush, null, marker);
        }
    }

    /// <summary>Translucent ghosts of the cells a draw gesture would place (faint, then real on release).</summary>
    private void DrawGhost(DrawingContext context, double cs)
    {
        // Copied to a local so the whole frame draws from one plan reference.
        var ghost = _ghost;
        if (ghost is null || ghost.Count == 0)
        {
            return;
        }

        // The element's own classification still drives its shape — only opacity marks it a preview.
        var ctx = new CellRenderContext(_scene.Mode, false, false, null, null, null, null, null, null, _scene.CellSize);
        var band = _palette.Translucent("#4CAF50", 36);
        // The 0.5 opacity covers both the green band and the glyph.
        using (context.PushOpacity(0.5))
        {
            foreach (var placement in ghost)
            {
                using (context.PushTransform(Matrix.CreateTranslation(placement.Col * cs, placement.Row * cs))) // layout space
                using (context.PushClip(new Rect(0, 0, cs, cs)))
                {
                    context.FillRectangle(band, new Rect(0, 0, cs, cs));
                    // Placements are turned into cells so the same renderer and rotation path as
                    // real cells can draw them.
                    var cell = SceneDrawTool.ToCell(placement);
                    if (cell.Orientation != 0)
                    {
                        var c = cs / 2.0;
                        var rotation = Matrix.CreateTranslation(-c, -c)
                                       * Matrix.CreateRotation(cell.RotationDegrees * Math.PI / 180.0)
                                       * Matrix.CreateTranslation(c, c);
                        using (context.PushTransform(rotation))
                        {
                            _renderer.DrawCell(context, in cell, ctx);
                        }
                    }
                    else
                    {
                        _renderer.DrawCell(context, in cell, ctx);
                    }
                }
            }
        }
    }

    /// <summary>Ghost preview of a dragged selection at its pending offset (faint, then real on release).</summary>
    private void DrawMoveGhost(DrawingContext context, double cs)
    {
        var (dr, dc) = _moveDelta;
        // Nothing is drawn until the drag has left the press cell, so a plain click on a selected
        // cell shows no ghost.
        if (!_moving || (dr == 0 && dc == 0) || _moveCells.Count == 0)
        {
            return;
        }

        var ctx = new CellRenderContext(_scene.Mode, false, false, null, null, null, null, null, null, _scene.CellSize);
        var band = _palette.Translucent("#4488ff", 36);
        using (context.PushOpacity(0.5))
        {
            foreach (var cell in _moveCells)
            {
                // Each cell is drawn at its original position plus the delta; a cell at (3,5) with
                // delta (1,-2) previews at row 4, column 3.
                var col = cell.Col + dc;
                var row = cell.Row + dr;
                using (context.PushTransform(Matrix.CreateTranslation(col * cs, row * cs)))
                using (context.PushClip(new Rect(0, 0, cs, cs)))
                {
                    context.FillRectangle(band, new Rect(0, 0, cs, cs));
                    if (cell.Orientation != 0)
                    {
                        var c = cs / 2.0;
                        var rotation = Matrix.CreateTranslation(-c, -c)
                                       * Matrix.CreateRotation(cell.RotationDegrees * Math.PI / 180.0)
                                       * Matrix.CreateTranslation(c, c);
                        using (context.PushTransform(rotation))
                        {
                            _renderer.DrawCell(context, in cell, ctx);
                        }
                    }
                    else
                    {
                        _renderer.DrawCell(context, in cell, ctx);
                    }
                }
            }
        }
    }

    private void DrawMarquee(DrawingContext context)
    {
        // A Rect built from two points is normalised, so the marquee draws correctly whichever way
        // the drag runs.
        var rect = new Rect(_marqueeStart, _marqueeCurrent);
        context.DrawRectangle(_palette.Translucent("#4488ff", 24), _palette.Pen("#4488ff"), rect);
    }

    /// <summary>The floating diagnostics panel: drawn cells, frame time, zoom, mode, selection and hover.</summary>
    private void DrawHud(DrawingContext context, CellRange range)
    {
        // The cell count is painted cells over the scene's total; the hover part appears only when
        // a cell is hovered.
        var text = $"cells {_lastDrawnCells}/{_scene.CellCount}  ·  frame {_lastFrameMs:0.0} ms  ·  " +
                   $"zoom {_viewport.Zoom:0.00}×  ·  {_scene.Mode}  ·  sel {_scene.Selected.Count}" +
                   (_scene.Hover is { } h ? $"  ·  hover ({h.Row},{h.Col})" : string.Empty);

        var formatted = new FormattedText(
            text,
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            Typeface.Default,
            12,
            _palette.Brush("#c8d3e0"));

        // The backing strip is a fixed 22 high and 16 wider than the text, giving 8 of padding
        // each side to match the text origin.
        var bg = new Rect(0, 0, formatted.Width + 16, 22);
        context.FillRectangle(_palette.Translucent("#000000", 150), bg);
        context.DrawText(formatted, new Point(8, 4));
    }

    // --- input ------------------------------------------------------------

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        // Only the sign of the wheel delta counts: zero or positive zooms in by 1.15, negative
        // zooms out. The zoom is anchored under the pointer.
        var factor = e.Delta.Y >= 0 ? 1.15 : 1 / 1.15;
        _viewport.ZoomAt(factor, e.GetPosition(this));
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        // Taking focus on press lets later keyboard shortcuts reach OnKeyDown.
        Focus();
        var point = e.GetPosition(this);
        var modifiers = e.GetCurrentPoint(this).Properties;

        // Pan is checked first, so middle button or Alt+left pans even in draw mode or over a
        // selected cell.
        if (modifiers.IsMiddleButtonPressed || (modifiers.IsLeftButtonPressed && e.KeyModifiers.HasFlag(KeyModifiers.Alt)))
        {
            _panning = true;
            _lastPointer = point;
            e.Handled = true;
            return;
        }

        // Draw mode: a left press starts placing the armed element from this cell.
        if (DrawMode && modifiers.IsLeftButtonPressed && _viewport.HitTest(point) is { } drawCell)
        {
            _drawing = true;
            _drawStart = drawCell;
            _cursor = drawCell;
            // A stale ghost is cleared. Releasing without moving still applies a one-cell span
            // from _drawStart to itself.
            _ghost = null;
            e.Handled = true;
            return;
        }

        // Select mode: a left press on an already-selected cell starts dragging (moving) the selection.
        if (!DrawMode && modifiers.IsLeftButtonPressed && !e.KeyModifiers.HasFlag(KeyModifiers.Control) &&
            _viewport.HitTest(point) is { } moveCell &&
            _scene.Selected.Contains((moveCell.Row, moveCell.Col)))
        {
            _moving = true;
            _moveStart = moveCell;
            _moveDelta = (0, 0);
            // Ctrl is excluded above so a Ctrl-click on a selected cell toggles it instead of
            // starting a move.
            _moveCells = SelectedCells();
            e.Handled = true;
            return;
        }

        if (modifiers.IsLeftButtonPressed)
        {
            var hit = _viewport.HitTest(point);
            if (hit is not { } cell)
            {
                // Without Ctrl the selection is cleared at press. With Ctrl it is kept, and the
                // marquee adds to it on release.
                if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
                {
                    _scene.ClearSelection();
                    RaiseSelectionChanged();
                }

                _marquee = true;
                _marqueeStart = point;
                _marqueeCurrent = point;
                InvalidateVisual();
                e.Handled = true;
                return;
            }

            // Clicking moves the keyboard cursor too, so arrow keys continue from the clicked
            // cell.
            _cursor = cell;
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                _scene.ToggleSelect(cell.Row, cell.Col);
            }
            else
            {
                _scene.SelectOnly(cell.Row, cell.Col);
            }

            // The interaction runs before the selection event; in the operational modes it may
            // already have flipped a turnout or cycled a signal.
            EmitInteraction(cell.Row, cell.Col);
            RaiseSelectionChanged();
            InvalidateVisual();
            e.Handled = true;
        }
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        var point = e.GetPosition(this);

        if (_panning)
        {
            // Pans by the screen delta since the last move, then resets the reference so deltas do
            // not accumulate.
            _viewport.PanBy(point - _lastPointer);
            _lastPointer = point;
            InvalidateVisual();
            return;
        }

        if (_drawing)
        {
            var end = _viewport.HitTest(point);
            _scene.Hover = end;
            // While drawing, hover tracks the drag end. Off the grid the end falls back to
            // _drawStart, collapsing the plan to the start cell.
            _ghost = _drawTool.Plan(_scene, ArmedElement!, ArmedOrientation, _drawStart, end ?? _drawStart);
            InvalidateVisual();
            return;
        }

        if (_moving)
        {
            // Off the grid the last delta is kept, so the ghost stays at its previous position.
            if (_viewport.HitTest(point) is { } moveHit)
            {
                _moveDelta = (moveHit.Row - _moveStart.Row, moveHit.Col - _moveStart.Col);
                InvalidateVisual();
            }

            return;
        }

        if (_marquee)
        {
            _marqueeCurrent = point;
            InvalidateVisual();
            return;
        }

        var hover = _viewport.HitTest(point);
        // Only a change of hovered cell triggers a redraw, not every pixel of movement.
        if (hover != _scene.Hover)
        {
            _scene.Hover = hover;
            InvalidateVisual();
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (_panning)
        {
            _panning = false;
            e.Handled = true;
            return;
        }

        if (_drawing)
        {
            _drawing = false;
            _ghost = null;
            // Releasing off the grid ends the span at the start cell, as the move handler does.
            var end = _viewport.HitTest(e.GetPosition(this)) ?? _drawStart;
            var result = _drawTool.Apply(_scene, ArmedElement!, ArmedOrientation, _drawStart, end);
            InvalidateVisual();
            // An empty result is not raised, so the host only hears about gestures that placed
            // something.
            if (result.Placements.Count > 0)
            {
                PlacementRequested?.Invoke(this, result);
            }

            e.Handled = true;
            return;
        }

        if (_moving)
        {
            _moving = false;
            var (dr, dc) = _moveDelta;
            // A press on a selected cell with no drag acts as a click: three selected cells
            // collapse to just the pressed one.
            if (dr == 0 && dc == 0)
            {
                _scene.SelectOnly(_moveStart.Row, _moveStart.Col);
                EmitInteraction(_moveStart.Row, _moveStart.Col);
                RaiseSelectionChanged();
            }
            else if (_moveCells.Count > 0)
            {
                // The host gets the press-time snapshot and the delta; this control does not move
                // any cells itself.
                MoveRequested?.Invoke(this, new MoveGesture(_moveCells, dr, dc));
            }

            InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (_marquee)
        {
            _marquee = false;
            // Ctrl at release decides whether the marquee adds. Ctrl at press already decided
            // whether the old selection was cleared.
            SelectWithinMarquee(e.KeyModifiers.HasFlag(KeyModifiers.Control));
            RaiseSelectionChanged();
            InvalidateVisual();
            e.Handled = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up:
                MoveCursor(-1, 0);
                break;
            case Key.Down:
                MoveCursor(1, 0);
                break;
            case Key.Left:
                MoveCursor(0, -1);
                break;
            case Key.Right:
                MoveCursor(0, 1);
                break;
            case Key.Delete or Key.Back:
                DeleteSelection();
                break;
            case Key.Escape:
                _scene.ClearSelection();
                RaiseSelectionChanged();
                InvalidateVisual();
                break;
            case Key.Enter or Key.Space:
                // Activates the cursor cell; on an empty position EmitInteraction returns without
                // raising anything.
                EmitInteraction(_cursor.Row, _cursor.Col);
                InvalidateVisual();
                break;
            case Key.Subtract or Key.OemMinus:
                ZoomOut();
                break;
            case Key.Add or Key.OemPlus:
                ZoomIn();
                break;
            case Key.F:
                ZoomToFit();
                break;
            // Ctrl-guarded letters without Ctrl fall through to default and stay unhandled. F, R
            // and M match with or without modifiers.
            case Key.Y when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                Redo();
                break;
            case Key.Z when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                Undo();
                break;
            case Key.C when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                CopyRequested?.Invoke(this, SelectedCells());
                break;
            case Key.X when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                CutRequested?.Invoke(this, SelectedCells());
                break;
            case Key.V when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                PasteRequested?.Invoke(this, EventArgs.Empty);
                break;
            case Key.D when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                DuplicateRequested?.Invoke(this, SelectedCells());
                break;
            case Key.S when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                SaveRequested?.Invoke(this, EventArgs.Empty);
                break;
            case Key.R:
                if (DrawMode)
                {
                    // In draw mode the shortcut turns the element in hand.
                    ArmedOrientation = (byte)((ArmedOrientation + 1) & 7);
                    InvalidateVisual();
                }
                else
                {
                    RotateSelectionRequested?.Invoke(this, SelectedCells());
                }

                break;
            case Key.M:
                CycleMode();
                break;
            default:
                // Unrecognised keys return before e.Handled is set, so they keep routing to other
                // handlers.
                return;
        }

        e.Handled = true;
    }

    private void MoveCursor(int dRow, int dCol)
    {
        // Clamped to the grid, so pressing Up at row 0 stays at row 0 and still reselects that
        // cell.
        int row = Math.Clamp(_cursor.Row + dRow, 0, _scene.Rows - 1);
        int col = Math.Clamp(_cursor.Col + dCol, 0, _scene.Cols - 1);
        _cursor = (row, col);
        _scene.SelectOnly(row, col);
        RaiseSelectionChanged();
        InvalidateVisual();
    }

    private void CycleMode()
    {
        // Cycles Abstract, Physical, Schematic and back; any other mode value goes to Abstract.
        _scene.Mode = _scene.Mode switch
        {
            SwitchboardDisplayMode.Abstract => SwitchboardDisplayMode.Physical,
            SwitchboardDisplayMode.Physical => SwitchboardDisplayMode.Schematic,
            _ => SwitchboardDisplayMode.Abstract,
        };
        InvalidateVisual();
    }

    private void EmitInteraction(int row, int col)
    {
        // Empty positions raise no interaction at all.
        if (_scene.CellAt(row, col) is not { } cell)
        {
            return;
        }

        // In the operational modes a throw turnout flips and a signal cycles; every activation
        // is still reported so the command pipeline always hears the operator.
        string interactionType;
        if (cell.Band == SwitchboardBand.ThrowTurnout)
        {
            interactionType = "ThrowTurnout";
            // In Abstract mode the turnout is not flipped here, but the request below is still
            // raised.
            if (_scene.Mode is SwitchboardDisplayMode.Physical or SwitchboardDisplayMode.Schematic)
            {
                _scene.ToggleTurnout(row, col);
            }
        }
        else if (cell.Band == SwitchboardBand.Signal)
        {
            interactionType = "SetSignal";
            if (_scene.Mode is SwitchboardDisplayMode.Physical or SwitchboardDisplayMode.Schematic)
            {
                _scene.CycleSignal(row, col);
            }
        }
        else
        {
            interactionType = "SelectCell";
        }

        // Raised for every occupied cell in every mode, with the band-based interaction type.
        CellInteraction?.Invoke(this, new CellInteractionRequest
        {
            CellId = cell.CellId,
            Band = cell.Band,
            ElementTypeCode = cell.Code,
            InteractionType = interactionType,
        });
    }

    private void SelectWithinMarquee(bool additive)
    {
        // Converted to layout units first so dividing by the cell size gives grid indices.
        var a = _viewport.ScreenToLayout(_marqueeStart);
        var b = _viewport.ScreenToLayout(_marqueeCurrent);
        var rect = new Rect(a, b);
        var cs = _scene.CellSize;

        if (!additive)
        {
            _scene.ClearSelection();
        }

        // Floors then clamps to the grid, so partly covered cells count. With cs 32 and layout x
        // from 40 to 100, columns 1 to 3 are included.
        int minCol = Math.Max(0, (int)Math.Floor(rect.Left / cs));
        int minRow = Math.Max(0, (int)Math.Floor(rect.Top / cs));
        int maxCol = Math.Min(_scene.Cols - 1, (int)Math.Floor(rect.Right / cs));
        int maxRow = Math.Min(_scene.Rows - 1, (int)Math.Floor(rect.Bottom / cs));

        for (int row = minRow; row <= maxRow; row++)
        {
            for (int col = minCol; col <= maxCol; col++)
            {
                // Only occupied cells join the selection; empty positions inside the marquee are
                // ignored.
                if (_scene.CellAt(row, col) is not null)
                {
                    _scene.Selected.Add((row, col));
                }
            }
        }
    }
}
