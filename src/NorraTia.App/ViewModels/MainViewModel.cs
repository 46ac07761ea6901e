using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Shell view-model: layout switcher plus the editor <em>document</em>. The document (ADR-0205
/// &amp; public overview §4) holds one panel scene per panel and owns the element-type map, which
/// is built once the palette loads. Selecting a layout opens its panel(s); the active panel is the
/// visible scene. Reads the layout list and panels from the READ-ONLY Local-Data catalogs, and —
/// when editor-power is granted — persists placements/deletes through the <see cref="ILayoutEditorWriter"/>
/// (NorraTia.Server.WebApi) and re-derives the operational graph on Save.
///
/// The shell opens JUST the editor (public overview §3.8O): no dashboard, no menu bar, no tabs —
/// there is no in-app navigation to "other modules" any more. The CTC Configurator lives in a
/// separate executable.
/// </summary>
public sealed partial class MainViewModel : ViewModelBase, System.IDisposable
{
    /// <summary>New cells take the engine's element type from its stable code (unmapped → skipped).</summary>
    private readonly Dictionary<string, int> _elementTypeIdsByCode = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Per-active-panel undo/redo history (public overview §4.6 "the history is the panel's").</summary>
    private readonly EditorHistory _history = new(100);

    /// <summary>Internal stock-asset clipboard (public overview §4.7 / ADR-0205 §3.2).</summary>
    private readonly List<EditorCell> _clipboard = new();

    /// <summary>Stagger applied to each successive paste so a second paste isn't on top of the first.</summary>
    private int _pasteCount;

    private readonly ILayoutCatalog? _catalog;
    private readonly ILayoutEditorCatalog? _editorCatalog;
    private readonly ILayoutEditorWriter? _writer;
    private readonly ICurrentLayoutContext? _layoutContext;

    /// <summary>
    /// The panel currently open in the editor; targets persisted edits and keys the
    /// per-panel scene map. Empty when no panel is active.
    /// </summary>
    private System.Guid _activePanelId;

    private CancellationTokenSource? _loadCts;

    // ---------------------------------------------------------------- document
    /// <summary>The opened editor document (one panel scene per panel), once a layout is loaded.</summary>
    private EditorDocumentModel? _document;

    /// <summary>One <see cref="TrackEditorScene"/> per panel; the active panel's scene is <see cref="Editor"/>.</summary>
    private readonly Dictionary<System.Guid, TrackEditorScene> _panelScenes = new();

    /// <summary>A single status/diagnostic line (no modal dialogs — pike-design.md's chrome rule, ADR-0210).</summary>
    [ObservableProperty] private string _status = string.Empty;

    /// <summary>Layouts available to this operator (always populated from Local-Data, possibly empty).</summary>
    public ObservableCollection<LayoutListItem> Layouts { get; } = new();

    /// <summary>The active worksheet's panel tabs, ordered; drives the panel tab strip.</summary>
    public ObservableCollection<EditorPanelModel> Panels { get; } = new();

    /// <summary>The currently-selected layout, or null when none is active.</summary>
    [ObservableProperty] private LayoutListItem? _selectedLayout;

    /// <summary>The active panel's editor scene. Swapped wholesale when the active panel or layout changes.</summary>
    [ObservableProperty] private TrackEditorScene _editor;

    /// <summary>
    /// The shell always shows the operational Layout Editor (public overview §3.8O): the CTC panel
    /// editor is a <em>separate</em> executable now, not a mode of this one.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ModeLabel), nameof(IsPanelEditor))]
    private EditorMode _mode;

    /// <summary>The ADR-0211/0212 cell palette (bands + search + element types).</summary>
    public PaletteViewModel Palette { get; }

    /// <summary>The "Cell Properties" / config editor (stock asset inspector over the palette + graph).</summary>
    public CellPropertiesViewModel Properties { get; }

    /// <summary>The panel currently shown on the canvas.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMultiplePanels))]
    private EditorPanelModel? _activePanel;

    /// <summary>True once there's more than one panel — the tab strip shows when this is true.</summary>
    public bool HasMultiplePanels => Panels.Count > 1;

    /// <summary>Whether the active panel's history has a step to undo.</summary>
    public bool CanUndo => _history.CanUndo;

    /// <summary>Whether the active panel's history has a step to redo.</summary>
    public bool CanRedo => _history.CanRedo;

    /// <summary>Whether the document has unsaved changes (editor-power only).</summary>
    [ObservableProperty] private bool _isDirty;

    /// <summary>Raised when the canvas should redraw (panel swapped, or the scene reset after a save).</summary>
    public event System.EventHandler? SceneRefreshRequested;

    /// <summary>True while the initial layout's panels are being fetched, so it isn't fetched twice.</summary>
    private bool _loadingInitial;

    /// <summary>Design-time / parameterless use: a synthetic scene, no catalogs, no writer (read-only).</summary>
    public MainViewModel()
    {
        Title = "RailCommand";
        Tagline = "Native operator suite — Avalonia (ADR-0200)";
        Status = "Editor preview (no layout catalog).";
        _editor = TrackEditorScene.CreateSynthetic(40, 50, 24);
        Palette = new PaletteViewModel();
        Properties = new CellPropertiesViewModel();
        Properties.SchemaResolver = Palette.SchemaFor;
    }

    /// <summary>Read-only data source (no layout editing performed).</summary>
    public MainViewModel(ILayoutCatalog? catalog, ILayoutEditorCatalog? editorCatalog,
        IElementPaletteCatalog? paletteCatalog = null, ILayoutEditorWriter? writer = null,
        ICurrentLayoutContext? layoutContext = null)
    {
        _catalog = catalog;
        _editorCatalog = editorCatalog;
        _writer = writer;
        _layoutContext = layoutContext;
        if (_layoutContext is not null)
        {
            // The handler is detached in Dispose so the shared context does not keep this
            // view-model alive.
            _layoutContext.Changed += OnLayoutContextChanged;
        }

        Title = "RailCommand";
        Tagline = "Native operator suite — Avalonia (ADR-0200)";
        Status = "Loading layouts…";
        // This placeholder grid keeps Editor non-null before any panel opens.
        _editor = TrackEditorScene.CreateSynthetic(40, 50, 24);   // placeholder until a layout opens
        Palette = paletteCatalog is null
            ? new PaletteViewModel()                    // fallback native bands
            : new PaletteViewModel(paletteCatalog);     // engine taxonomy, loaded async
        Properties = new CellPropertiesViewModel();
        Properties.SchemaResolver = Palette.SchemaFor;
        // Ready lets callers await the first layout list, the palette and the initial panel.
        Ready = InitAsync();
    }

    /// <summary>Completes once the layouts and (when present) the engine palette are loaded.</summary>
    public Task Ready { get; }

    public string Title { get; }
    public string Tagline { get; }

    /// <summary>The header's mode label.</summary>
    public string ModeLabel =>
        Mode == EditorMode.PanelEditor ? "CTC Panel Editor" : "Layout Editor";

    /// <summary>True only in <see cref="EditorMode.PanelEditor"/>; groups the mode-specific actions (Export/Place Element/Print).</summary>
    public bool IsPanelEditor => Mode == EditorMode.PanelEditor;

    /// <summary>
    /// Opens the palette on the band that matches the current mode (ADR-0212).
    /// </summary>
    private void ApplyModePreferences()
    {
        Palette.PreferBand(Mode == EditorMode.PanelEditor ? SwitchboardBand.Switchboard : SwitchboardBand.Layout);
    }

    private async Task InitAsync()
    {
        await LoadLayoutsAsync();

        Task? paletteReady = Palette.Ready;
        if (paletteReady is not null)
        {
            try
            {
                // A faulted palette task must not stop the initial layout from opening.
                await paletteReady;
            }
            catch
            {
                // Palette swallows its own failures; nothing to add here.
            }

            // The code-to-id map is built only after the palette has loaded, since the map is read
            // from its bands.
            BuildElementTypeMap();
            ApplyModePreferences();
        }

        LayoutListItem? current = _layoutContext.ResolveLayout(Layouts);
        if (current is not null)
        {
            // This flag stops OnSelectedLayoutChanged from starting its own load, so the first
            // layout loads once, through the awaited call below.
            _loadingInitial = true;
            SelectedLayout = current;
            _loadingInitial = false;
            await LoadPanelAsync(current, RestartLoad());
        }
    }

    /// <summary>Another shell surface (e.g. the standalone CTC Configurator) changed the current layout/panel — follow it.</summary>
    private void OnLayoutContextChanged(object? sender, System.EventArgs e)
    {
        LayoutSelection? selection = _layoutContext?.Current;
        if (selection is null)
        {
            return;
        }

        LayoutListItem? match = Layouts.FirstOrDefault(l => l.Id == selection.LayoutId);
        // Matching by id, and skipping the same instance, avoids reloading a layout that is
        // already open.
        if (match is not null && !ReferenceEquals(SelectedLayout, match))
        {
            SelectedLayout = match;
        }
    }

    public void Dispose()
    {
        if (_layoutContext is not null)
        {
            _layoutContext.Changed -= OnLayoutContextChanged;
        }
    }

    private async Task LoadLayoutsAsync()
    {
        if (_catalog is null)
        {
            return;
        }

        try
        {
            IReadOnlyList<LayoutListItem> items = await _catalog.GetLayoutsAsync();
            foreach (LayoutListItem item in items)
            {
                Layouts.Add(item);
            }

            Status = Layouts.Count > 0
                ? $"{Layouts.Count} layout(s) — select one to open it in the editor."
                : "Connected to local data (no layouts for this operator yet).";
        }
        catch (System.Exception ex)
        {
            Status = $"Offline — layouts unavailable ({ex.GetType().Name}). Editor runs without them.";
        }
    }

    private async Task LoadPanelAsync(LayoutListItem layout, CancellationToken cancellationToken)
    {
        if (_editorCatalog is null)
        {
            return;
        }

        try
        {
            EditorDocumentModel? doc = await _editorCatalog.GetDocumentAsync(layout.Id, cancellationToken);
            // A newer selection may have cancelled this load while it was waiting. Returning here
            // keeps a stale document from replacing the current one.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            _document = doc;
            _panelScenes.Clear();
            Panels.Clear();
            IsDirty = false;

            // A document with no panels leaves no active panel. All edit methods then return early
            // on the empty panel id.
            if (doc is not null && doc.Panels is { Count: > 0 } panels)
            {
                foreach (EditorPanelModel p in doc.Panels)
                {
                    _panelScenes[p.PanelId] = TrackEditorScene.FromModel(p.ToScene());
                    Panels.Add(p);
                }

                // Setting the active panel fires OnActivePanelChanged, which loads its scene.
                ActivePanel = Panels[0];
                Status = Panels.Count > 1
                    ? $"Opened '{layout.Name}' — {Panels.Count} panels, {Editor.CellCount} cells on '{Panels[0].Name}'."
                    : $"Opened '{layout.Name}' — {Editor.CellCount} cells.";
            }
            else
            {
                _activePanelId = System.Guid.Empty;
                ActivePanel = null;
                Status = $"'{layout.Name}' has no switchboard panel yet.";
            }
        }
        catch (System.OperationCanceledException)
        {
            // Superseded by a newer selection; nothing to report.
        }
        catch (System.Exception ex)
        {
            // Errors from a superseded load are ignored so they don't overwrite the status of the
            // newer load.
            if (!cancellationToken.IsCancellationRequested)
            {
                _activePanelId = System.Guid.Empty;
                Status = $"Offline — could not load '{layout.Name}' ({ex.GetType().Name}).";
            }
        }
    }

    /// <summary>
    /// Build code → element-type id from the LOADED take (ADR-0212 §5.1.1, mirroring the web
    /// editor's FlowEditShell onCreate). Unmapped new cells are skipped when Save persists.
    /// </summary>
    private void BuildElementTypeMap()
    {
        _elementTypeIdsByCode.Clear();
        foreach (PaletteBand band in Palette.Bands)
        {
            foreach (ElementTypeView e in band.Elements)
            {
                _elementTypeIdsByCode[e.Code] = e.Id;
            }
        }
    }

    /// <summary>
    /// New cells from the user's drawn rectangle (ADR-0212 §5.3 — the web editor's FlowEditShell
    /// onCreate flow): append to the scene undoably, then persist each create through the writer,
    /// deleting the cells the drawing replaced first (the replace-overlap convention).
    /// </summary>
    public async Task HandlePlacementsAsync(DrawResult result)
    {
        if (_writer is null || _activePanelId == System.Guid.Empty || result.Placements.Count == 0)
        {
            return;
        }

        var newCells = new List<EditorCell>();
        var creates = new List<CreateCellRequest>();
        var replacedIds = new List<System.Guid>();
        int unknownTypes = 0;
        foreach (EditorPlacement p in result.Placements)
        {
            // Placements whose code has no engine id are dropped from the scene as well, not only
            // from the save.
            if (!_elementTypeIdsByCode.TryGetValue(p.Code, out int typeId))
            {
                unknownTypes++;
                continue; // no engine id for this type — can't persist it honestly
            }

            var cell = new EditorCell(p.CellId, p.Row, p.Col, p.Band, p.Code, p.Orientation)
            {
                ElementTypeId = typeId,
            };
            newCells.Add(cell);
            creates.Add(CreateRequestFor(cell));

            if (p.ReplacedCellId is System.Guid replaced)
            {
                replacedIds.Add(replaced);
            }
        }

        // If every placement was an unknown type, nothing is applied or recorded.
        if (newCells.Count == 0)
        {
            Status = $"Nothing placed ({unknownTypes} unknown type skipped).";
            return;
        }

        Editor.ApplyCells(newCells);
        // Coordinates are captured now because RemoveCells works on positions, not ids.
        var newCoords = newCells.Select(c => (c.Row, c.Col)).ToList();
        IReadOnlyList<EditorCell> priors = result.PriorCells;
        var priorCreates = priors.Select(CreateRequestFor).ToList();
        // The panel id is captured here so undo and redo closures still target this panel after
        // the active panel changes.
        System.Guid panelId = _activePanelId;

        // The draw is recorded in history even when persisting fails, so undo and redo still work
        // on the canvas. The server is brought in line the next time a persist closure succeeds.
        bool persistFailed = await SafePersist(w => RunSequential(w, panelId, replacedIds, creates));
        _history.Record(new EditorOperation(
            $"draw {newCells.Count} cell(s)",
            () => Editor.ApplyCells(newCells),
            () =>
            {
                Editor.RemoveCells(newCoords);
                Editor.ApplyCells(priors);
            },
            w => RunSequential(w, panelId, replacedIds, creates),
            w => RunSequential(w, panelId, creates.Select(c => c.CellId!.Value).ToList(), priorCreates)));

        IsDirty = true;
        Status = persistFailed
            ? $"Placed {newCells.Count} cell(s); some couldn't be saved — reconnect, then re-draw or Save."
            : unknownTypes > 0
                ? $"Placed {newCells.Count} cell(s) ({unknownTypes} unknown type skipped). Save to derive the graph."
                : $"Placed {newCells.Count} cell(s). Save to derive the graph.";
    }

    /// <summary>Delete the selected cells from the canvas and (if it can) the panel (editor-power only).</summary>
    public async Task DeleteAsync(IReadOnlyList<EditorCell> cells)
    {
        if (_writer is null || _activePanelId == System.Guid.Empty || cells.Count == 0)
        {
            return;
        }

        var coords = cells.Select(c => (c.Row, c.Col)).ToList();
        var ids = cells.Select(c => c.CellId).ToList();
        System.Guid panelId = _activePanelId;
        var recreates = cells.Select(CreateRequestFor).ToList();

        // The canvas updates before the server round-trip, so the deletion shows at once.
        Editor.RemoveCells(coords);
        bool failed = await SafePersist(w => DeleteSequential(w, panelId, ids));
        _history.Record(new EditorOperation(
            $"delete {cells.Count} cell(s)",
            () => Editor.RemoveCells(coords),
            () => Editor.ApplyCells(cells),
            w => DeleteSequential(w, panelId, ids),
            w => CreateSequential(w, recreates)));
        SceneRefreshRequested?.Invoke(this, System.EventArgs.Empty);
        IsDirty = true;
        Status = failed
            ? $"Deleted {cells.Count} cell(s); some couldn't be saved — reconnect, then Save."
            : $"Deleted {cells.Count} cell(s).";
    }

    /// <summary>Copy the given cells into the internal clipboard (public overview §4.7 — copy).</summary>
    public void Copy(IReadOnlyList<EditorCell> cells)
    {
        _clipboard.Clear();
        _clipboard.AddRange(cells);
        // Resetting here makes the first paste after a copy land one row and one column away, not
        // further.
        _pasteCount = 0;
        Status = cells.Count > 0 ? $"Copied {cells.Count} cell(s)." : "Nothing to copy.";
    }

    /// <summary>Cut: copy then delete (public overview §4.7 — cut).</summary>
    public async Task CutAsync(IReadOnlyList<EditorCell> cells)
    {
        Copy(cells);
        if (cells.Count > 0)
        {
            // Delete is skipped for an empty selection, but Copy still reports "Nothing to copy."
            await DeleteAsync(cells);
        }
    }

    /// <summary>
    /// Paste the internal clipboard into the active panel at a staggered offset (each paste moves
    /// one cell further down/right so repeat pastes don't stack). Fresh cell ids. Cells that would
    /// land outside the grid are dropped; if none fit the paste is a no-op with a status message.
    /// </summary>
    public async Task PasteAsync()
    {
        if (_clipboard.Count == 0)
        {
            Status = "Clipboard is empty.";
            return;
        }

        _pasteCount++;
        // The offset grows with each paste since the last Copy, e.g. clipboard cell (2,3): first
        // paste lands on (3,4), second on (4,5).
        int offset = _pasteCount;
        var pasted = _clipboard
            .Select(c =>
            {
                // Pasted cells get new ids so they never share an id with the originals they were
                // copied from.
                return c with { CellId = System.Guid.NewGuid(), Row = c.Row + offset, Col = c.Col + offset };
            })
            .Where(c => c.Row >= 0 && c.Col >= 0 && c.Row < Editor.Rows && c.Col < Editor.Cols)
            .ToList();
        if (pasted.Count == 0)
        {
            // The failed attempt is rolled back so the next paste uses this same offset instead of
            // skipping one.
            _pasteCount--;
            Status = "Paste would fall outside the grid.";
            return;
        }

        await RecordCreateAsync(pasted, $"paste {pasted.Count} cell(s)");
    }

    /// <summary>Duplicate the selected cells: copy then paste (so the staggered offset applies).</summary>
    public async Task DuplicateAsync(IReadOnlyList<EditorCell> cells)
    {
        if (cells.Count == 0)
        {
            Status = "Nothing to duplicate.";
            return;
        }

        // Going through Copy resets the paste offset, so a duplicate always lands one row and one
        // column away.
        Copy(cells);
        await PasteAsync();
    }

    /// <summary>
    /// Commit a drag-to-move as ONE history entry (public overview §4.7 — move): the cells are
    /// shifted to the dropped positions keeping each cell's id. Refuses a drop off-grid or onto an
    /// existing footprint (refuse rather than overlap).
    /// </summary>
    public async Task MoveAsync(MoveGesture gesture)
    {
        if (_writer is null || _activePanelId == System.Guid.Empty || gesture.Cells.Count == 0
            || (gesture.DeltaRow == 0 && gesture.DeltaCol == 0))
        {
            return;
        }

        // Moving cells are left out of the blocked set, so a move may overlap the space the group
        // itself is leaving.
        var movingIds = new HashSet<System.Guid>(gesture.Cells.Select(c => c.CellId));
        var fixedCells = new HashSet<(int Row, int Col)>();
        foreach (EditorCell c in Editor.AllCells())
        {
            if (!movingIds.Contains(c.CellId))
            {
                // Whole footprints are blocked, e.g. a 2-wide, 1-high element at (3,4) blocks
                // (3,4) and (3,5).
                foreach ((int r, int cl) in Footprint(c.Row, c.Col, c.SpanWidth, c.SpanHeight))
                {
                    fixedCells.Add((r, cl));
                }
            }
        }

        foreach (EditorCell c in gesture.Cells)
        {
            // Each moved footprint is checked in full, so a multi-cell element that partly crosses
            // the edge is refused.
            foreach ((int r, int cl) in Footprint(c.Row + gesture.DeltaRow, c.Col + gesture.DeltaCol, c.SpanWidth, c.SpanHeight))
            {
                if (r < 0 || cl < 0 || r >= Editor.Rows || cl >= Editor.Cols)
                {
                    // Nothing has been changed yet at this point, so refusing leaves the scene and
                    // server untouched.
                    Status = "Move would leave the grid.";
                    return;
                }

                if (fixedCells.Contains((r, cl)))
                {
                    Status = "Move blocked by an existing element.";
                    return;
                }
            }
        }

        IReadOnlyList<EditorCell> oldCells = gesture.Cells;
        var movedCells = oldCells
            .Select(c =>
            {
                return c with { Row = c.Row + gesture.DeltaRow, Col = c.Col + gesture.DeltaCol };
            })
            .ToList();
        var oldCoords = oldCells.Select(c => (c.Row, c.Col)).ToList();
        var newCoords = movedCells.Select(c => (c.Row, c.Col)).ToList();
        var ids = oldCells.Select(c => c.CellId).ToList();
        System.Guid panelId = _activePanelId;

        // Old positions are removed before the moved cells are applied. Otherwise removing by
        // coordinates could erase a moved cell that landed on another cell's old spot.
        Editor.RemoveCells(oldCoords);
        Editor.ApplyCells(movedCells);
        ReselectCoords(newCoords);
        // The full moving id set travels with each request, along with the panel captured above.
        bool failed = await SafePersist(w => MoveSequential(w, panelId, movedCells, ids));
        _history.Record(new EditorOperation(
            $"move {movedCells.Count} cell(s)",
            () =>
            {
                Editor.RemoveCells(oldCoords);
                Editor.ApplyCells(movedCells);
                ReselectCoords(newCoords);
            },
            () =>
            {
                Editor.RemoveCells(newCoords);
                Editor.ApplyCells(oldCells);
                ReselectCoords(oldCoords);
            },
            w => MoveSequential(w, panelId, movedCells, ids),
            w => MoveSequential(w, panelId, oldCells, ids)));
        SceneRefreshRequested?.Invoke(this, System.EventArgs.Empty);
        IsDirty = true;
        Status = failed
            ? $"Moved {movedCells.Count} cell(s); some couldn't be saved — reconnect, then Save."
            : $"Moved {movedCells.Count} cell(s).";
    }

    /// <summary>Footprint coordinates a (possibly multi-cell) element at (row,col) covers.</summary>
    private static IEnumerable<(int Row, int Col)> Footprint(int row, int col, int spanWidth, int spanHeight)
    {
        // A span of zero or less counts as one cell, so every element covers at least its own
        // position.
        for (int r = row; r < row + System.Math.Max(1, spanHeight); r++)
        {
            for (int c = col; c < col + System.Math.Max(1, spanWidth); c++)
            {
                yield return (r, c);
            }
        }
    }

    /// <summary>Re-select the given footprint coordinates (the moved cell's new position after undo/redo).</summary>
    private void ReselectCoords(IReadOnlyList<(int Row, int Col)> coords)
    {
        Editor.ClearSelection();
        foreach ((int r, int c) in coords)
        {
            Editor.Selected.Add((r, c));
        }
    }

    /// <summary>Keep the moved cells' ids by moving each to its new position (no delete).</summary>
    private static async Task MoveSequential(
        ILayoutEditorWriter w, System.Guid panelId, IReadOnlyList<EditorCell> cells, IReadOnlyList<System.Guid> movingIds)
    {
        foreach (EditorCell c in cells)
        {
            var req = new MoveCellRequest(c.CellId, c.Col, c.Row, movingIds) { PanelId = panelId };
            await w.MoveCellAsync(req);
        }
    }

    /// <summary>Undo the last editor operation (public overview §4.6), resyncing the canvas + server.</summary>
    public async Task UndoAsync()
    {
        EditorOperation? op = _history.Undo();
        if (op is null)
        {
            Status = "Nothing to undo.";
            return;
        }

        // The scene is reverted before the server, so the canvas changes even when persisting
        // fails.
        op.RevertScene();
        await SafePersist(op.RevertPersist);
        SceneRefreshRequested?.Invoke(this, System.EventArgs.Empty);
        IsDirty = true;
        Status = "Undo: " + op.Label + ".";
    }

    /// <summary>Redo the last undone editor operation.</summary>
    public async Task RedoAsync()
    {
        EditorOperation? op = _history.Redo();
        if (op is null)
        {
            Status = "Nothing to redo.";
            return;
        }

        op.ApplyScene();
        await SafePersist(op.ApplyPersist);
        SceneRefreshRequested?.Invoke(this, System.EventArgs.Empty);
        IsDirty = true;
        Status = "Redo: " + op.Label + ".";
    }

    /// <summary>
    /// Commit a "Cell Properties" form edit (Row/Col/Name/DCC/class/config/metadata): apply to the
    /// scene, persist via the v3 cell-update route (name/DCC/class/config/metadata/graph-link),
    /// record one undoable step. Save re-derives the graph.
    /// </summary>
    public async Task ApplyPropertyEditAsync(CellPropertyCommit commit)
    {
        if (_writer is null)
        {
            return;
        }

        EditorCell updated = commit.UpdatedCell;
        EditorCell prior = commit.PriorCell;
        // The panel id is stamped here rather than trusted from the form.
        UpdateCellRequest request = commit.Request with { PanelId = _activePanelId };
        // The inverse is built from the full prior state, so undo restores every field the form
        // may have changed.
        UpdateCellRequest inverse = UpdateRequestFor(prior);

        Editor.ApplyCells(new[] { updated });
        bool failed = await SafePersist(w => w.UpdateCellAsync(request));
        _history.Record(new EditorOperation(
            "edit cell",
            () => Editor.ApplyCells(new[] { updated }),
            () => Editor.ApplyCells(new[] { prior }),
            w => w.UpdateCellAsync(request),
            w => w.UpdateCellAsync(inverse)));
        SceneRefreshRequested?.Invoke(this, System.EventArgs.Empty);
        IsDirty = true;
        Status = failed ? "Cell update couldn't be saved — reconnect, then Save." : "Cell updated.";
    }

    /// <summary>Rotate the selected cells through the 8 studio pose steps (⭮ 45° quick action).</summary>
    public async Task RotateSelectedAsync(IReadOnlyList<EditorCell> cells)
    {
        if (_writer is null || cells.Count == 0)
        {
            return; // rotate is editor-power only (public overview §4.8)
        }

        // Every per-cell record until CommitTransaction becomes one history step.
        _history.BeginTransaction(); // one ⌘Z reverts the whole selection's rotation
        foreach (EditorCell start in cells)
        {
            EditorCell c = start;
            // Orientation steps through 0 to 7 and wraps, e.g. 7 becomes 0.
            var rotated = c with { Orientation = (byte)((c.Orientation + 1) % 8) };
            var forwardReq = new UpdateCellRequest(c.CellId) { PanelId = _activePanelId, Orientation = rotated.Orientation };
            // The inverse request carries only the old orientation, so undo restores just the
            // pose.
            var inverseReq = new UpdateCellRequest(c.CellId) { PanelId = _activePanelId, Orientation = c.Orientation };

            Editor.ApplyCells(new[] { rotated });
            await SafePersist(w => w.UpdateCellAsync(forwardReq));
            _history.Record(new EditorOperation(
                "rotate cell",
                () => Editor.ApplyCells(new[] { rotated }),
                () => Editor.ApplyCells(new[] { c }),
                w => w.UpdateCellAsync(forwardReq),
                w => w.UpdateCellAsync(inverseReq)));
        }

        _history.CommitTransaction();
        SceneRefreshRequested?.Invoke(this, System.EventArgs.Empty);
        IsDirty = true;
        Status = $"Rotated {cells.Count} cell(s).";
    }

    /// <summary>The full-round update request for a cell's current state.</summary>
    private UpdateCellRequest UpdateRequestFor(EditorCell c)
    {
        return new UpdateCellRequest(c.CellId)
        {
            PanelId = _activePanelId,
            Name = c.Name,
            DccAddress = c.DccAddress,
            TrackClass = c.TrackClass,
            ConfigJson = c.ConfigJson,
            Orientation = c.Orientation,
            SpanWidth = c.SpanWidth,
            SpanHeight = c.SpanHeight,
            IsBlockSegment = c.IsBlockSegment,
            Elevation = c.Elevation,
            ZIndex = c.ZIndex,
        };
    }

    /// <summary>
    /// Append-only edit step (stock-asset placement, ADR-0205 studio funnels): one undoable
    /// operation where the new cells are created (⌘Z deletes them again). Redo resends the creates.
    /// </summary>
    private async Task RecordCreateAsync(IReadOnlyList<EditorCell> cells, string label)
    {
        if (_writer is null || _activePanelId == System.Guid.Empty || cells.Count == 0)
        {
            return;
        }

        var coords = cells.Select(c => (c.Row, c.Col)).ToList();
        var creates = cells.Select(CreateRequestFor).ToList();
        var ids = cells.Select(c => c.CellId).ToList();
        System.Guid panelId = _activePanelId;

        // The cells appear before the creates are sent, and undo removes them by position.
        Editor.ApplyCells(cells);
        bool failed = await SafePersist(w => CreateSequential(w, creates));
        _history.Record(new EditorOperation(
            label,
            () => Editor.ApplyCells(cells),
            () => Editor.RemoveCells(coords),
            w => CreateSequential(w, creates),
            w => DeleteSequential(w, panelId, ids)));
        SceneRefreshRequested?.Invoke(this, System.EventArgs.Empty);
        IsDirty = true;
        Status = failed ? label + " — some changes couldn't be saved." : label + ".";
    }

    /// <summary>Full-round create request for a scene cell (also the undo "redo-create" payload).</summary>
    private CreateCellRequest CreateRequestFor(EditorCell c)
    {
        return new CreateCellRequest(_activePanelId, c.Col, c.Row, c.Band, c.ElementTypeId, c.Orientation)
        {
            CellId = c.CellId,
            Elevation = c.Elevation,
            ZIndex = c.ZIndex,
            SpanWidth = c.SpanWidth,
            SpanHeight = c.SpanHeight,
            IsBlockSegment = c.IsBlockSegment,
            Name = c.Name,
            DccAddress = c.DccAddress,
            TrackClass = c.TrackClass,
            GraphNodeId = c.GraphNodeId,
            ConfigJson = c.ConfigJson,
        };
    }

    /// <summary>Run a persist closure, swallowing failures (ADR-0084 offline-lenient; the editor keeps working).</summary>
    /// <returns>True if the persist failed.</returns>
    private async Task<bool> SafePersist(System.Func<ILayoutEditorWriter, Task> persist)
    {
        if (_writer is null)
        {
            // Without a writer, persisting reports success, because there is nothing to send.
            return false;
        }

        try
        {
            await persist(_writer);
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>Replace a closed space: delete the displaced cells, then create the drawn set.</summary>
    private static async Task RunSequential(
        ILayoutEditorWriter w, System.Guid panelId, IReadOnlyList<System.Guid> deletes, IReadOnlyList<CreateCellRequest> creates)
    {
        // Deletes run before creates so the positions the replaced cells held are free when the
        // drawn cells are created there.
        await DeleteSequential(w, panelId, deletes);
        await CreateSequential(w, creates);
    }

    private static async Task DeleteSequential(ILayoutEditorWriter w, System.Guid panelId, IReadOnlyList<System.Guid> ids)
    {
        foreach (System.Guid id in ids)
        {
            await w.DeleteCellAsync(panelId, id);
        }
    }

    private static async Task CreateSequential(ILayoutEditorWriter w, IReadOnlyList<CreateCellRequest> creates)
    {
        foreach (CreateCellRequest create in creates)
        {
            await w.CreateCellAsync(create);
        }
    }

    /// <summary>Append a blank panel to the active worksheet (editor-power only, public overview §4.6 add-panel).</summary>
    [RelayCommand]
    private Task AddPanel() => CreatePanelAsync($"Panel {Panels.Count + 1}");

    /// <summary>
    /// Add a new, empty panel to the current layout. The server appends it at the end of the
    /// display order; the returned panel is then created locally so it shows immediately.
    /// </summary>
    public async Task CreatePanelAsync(string name)
    {
        if (_writer is null)
        {
            Status = "Editor is read-only offline.";
            return;
        }

        if (_document?.LayoutId is not System.Guid layoutId || layoutId == System.Guid.Empty)
        {
            Status = "Open a layout before adding a panel.";
            return;
        }

        System.Guid panelId;
        try
        {
            // The new panel's display index is the current count, which places it after the
            // existing panels.
            var request = new CreatePanelRequest(layoutId, name, Panels.Count, 80, 40, 80);
            panelId = await _writer.CreatePanelAsync(request);
        }
        catch
        {
            Status = "Couldn't create the panel.";
            return;
        }

        var newPanel = new EditorPanelModel(panelId, name, Panels.Count, 40, 80, 80, System.Array.Empty<EditorCellModel>());
        _panelScenes[panelId] = TrackEditorScene.FromModel(newPanel.ToScene());
        Panels.Add(newPanel);
        // Panels.Add does not raise this computed property, so it is raised by hand.
        OnPropertyChanged(nameof(HasMultiplePanels));
        ActivePanel = newPanel; // OnActivePanelChanged swaps the canvas into the blank panel
        Status = $"Created panel '{name}'.";
    }

    /// <summary>
    /// Change the active panel's grid dimensions (public overview §4.6 panel resize). The active
    /// panel's scene is rebuilt; any cells that end up outside the new dims are deleted. The
    /// panel's GridWidth/GridHeight travel to the server.
    /// </summary>
    public async Task ResizeActivePanelAsync(int gridWidth, int gridHeight)
    {
        if (_writer is null || _activePanelId == System.Guid.Empty)
        {
            return;
        }

        if (gridWidth < 1 || gridHeight < 1)
        {
            Status = "Panel size must be at least 1×1.";
            return;
        }

        try
        {
            // The server resize runs first. If it fails, the scene and history are left as they
            // were.
            await _writer.UpdatePanelDimensionsAsync(_activePanelId, gridWidth, gridHeight);
        }
        catch
        {
            Status = "Couldn't resize the panel.";
            return;
        }

        // Split: keep cells inside the new dims; delete cells that fall outside.
        var all = Editor.AllCells().ToList();
        var keep = all.Where(c => c.Row < gridHeight && c.Col < gridWidth).ToList();
        var dropped = all.Where(c => c.Row >= gridHeight || c.Col >= gridWidth).ToList();

        // Rebuild the scene with the new dims and the kept cells.
        var rebuilt = new TrackEditorScene(gridHeight, gridWidth, Editor.CellSize);
        rebuilt.ApplyCells(keep);
        _panelScenes[_activePanelId] = rebuilt;
        // History is cleared so no earlier step replays against the resized grid.
        _history.Clear();
        Editor = rebuilt;

        // Persist the dropped cells' removal.
        foreach (EditorCell d in dropped)
        {
            try
            {
                // Each delete is tried on its own, so one failure does not stop the others.
                await _writer.DeleteCellAsync(_activePanelId, d.CellId);
            }
            catch
            {
                // Best-effort; the next Save re-derives against the updated dims anyway.
            }
        }

        SceneRefreshRequested?.Invoke(this, System.EventArgs.Empty);
        IsDirty = true;
        Status = dropped.Count > 0
            ? $"Resized panel to {gridWidth}×{gridHeight} ({dropped.Count} out-of-bounds cell(s) removed)."
            : $"Resized panel to {gridWidth}×{gridHeight}.";
    }

    /// <summary>Save command bound to the toolbar / ⌘S. Forwards to <see cref="SaveAsync"/>.</summary>
    [RelayCommand]
    private Task Save() => SaveAsync();

    /// <summary>
    /// Save the document: INTENT has already been persisted per edit (ADR-0174); saving
    /// RE-DERIVES the layout's operational graph + flow overlay from the cells, replacing the
    /// previous derive, then reloads the track so blocks/routes (and now-synced nodes) show.
    /// </summary>
    public async Task SaveAsync()
    {
        if (_writer is null)
        {
            Status = "Editor is read-only offline.";
            return;
        }

        if (_document?.LayoutId is not System.Guid layoutId || layoutId == System.Guid.Empty)
        {
            Status = "Open a layout before saving.";
            return;
        }

        GraphDeriveResult result;
        try
        {
            result = await _writer.DeriveGraphAsync(layoutId);
        }
        catch
        {
            // The cells persisted as they were edited; only the graph derive failed.
            Status = "Couldn't save — graph re-derivation failed. Reconnect and try again.";
            return;
        }

        // A derive that reports failure leaves the dirty flag set; the per-edit persists still
        // stand.
        if (!result.Success)
        {
            Status = "Save failed: " + (result.Error ?? "the operational graph couldn't be derived") + ".";
            return;
        }

        // Reload the take the graph was derived against (fresh cells + nodes), then clear the dirty flag.
        if (await ReloadActiveLayoutAsync(layoutId))
        {
            IsDirty = false;
            Status = $"Saved — graph: {result.NodeCount} node(s), {result.EdgeCount} edge(s), {result.CellsPatched} cell(s) patched.";
        }
        else
        {
            Status = "Graph derived, but the editor couldn't refresh — reconnect and Save again.";
        }
    }

    /// <summary>Re-fetch the layout and swap in the fresh panels, keeping the active panel selected.</summary>
    private async Task<bool> ReloadActiveLayoutAsync(System.Guid layoutId)
    {
        if (_editorCatalog is null)
        {
            return false;
        }

        System.Guid previousPanelId = _activePanelId;
        EditorDocumentModel? doc;
        try
        {
            doc = await _editorCatalog.GetDocumentAsync(layoutId);
        }
        catch
        {
            return false;
        }
        if (doc is null || doc.Panels is not { Count: > 0 })
        {
            return false;
        }

        _document = doc;
        _panelScenes.Clear();
        Panels.Clear();
        foreach (EditorPanelModel p in doc.Panels)
        {
            _panelScenes[p.PanelId] = TrackEditorScene.FromModel(p.ToScene());
            Panels.Add(p);
        }

        // If the previous panel is gone after the reload, the first panel becomes active.
        EditorPanelModel? panel = Panels.FirstOrDefault(p => p.PanelId == previousPanelId) ?? Panels[0];

        // Setting ActivePanel to a (possibly different) instance fires OnActivePanelChanged, which
        // swaps in that panel's fresh scene.
        ActivePanel = panel;

        SceneRefreshRequested?.Invoke(this, System.EventArgs.Empty);
        return true;
    }

    /// <summary>Switching panels swaps the visible active-panel scene (ADR-0205 active panel).</summary>
    partial void OnActivePanelChanged(EditorPanelModel? value)
    {
        if (value is null)
        {
            return;
        }

        _activePanelId = value.PanelId;
        // Each panel keeps no history of its own. Switching panels discards undo and redo.
        _history.Clear(); // the history is the ACTIVE panel's (public overview §4.6)
        if (_panelScenes.TryGetValue(value.PanelId, out TrackEditorScene? scene))
        {
            // A panel without a built scene leaves the previous canvas in place.
            Editor = scene; // triggers PropertyChanged → canvas redraws this panel's cells
        }
    }

    /// <summary>Switching layouts cancels any in-flight open and loads the new layout's first panel.</summary>
    partial void OnSelectedLayoutChanged(LayoutListItem? value)
    {
        if (value is null || _loadingInitial)
        {
            return;
        }

        // The load is not awaited. LoadPanelAsync catches its own exceptions and reports them
        // through Status.
        _ = LoadPanelAsync(value, RestartLoad());
    }

    /// <summary>
    /// The previous open is cancelled before a new one starts, so only the latest selection can
    /// fill the editor. Returns the token for the new open.
    /// </summary>
    private CancellationToken RestartLoad()
    {
        _loadCts?.Cancel();
        _loadCts?.Dispose();
        _loadCts = new CancellationTokenSource();
        return _loadCts.Token;
    }

    partial void OnModeChanged(EditorMode value)
    {
        ApplyModePreferences();
    }
}
