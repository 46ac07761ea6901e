using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.Application.RailCommand.CellRendering;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Drives the CTC dispatcher panel: the rendered interlocking scene, the
/// signal-route entry interaction, and the live-state refresh over
/// <see cref="ICtcPanelCatalog"/>. Disposable because a real live-state
/// seam holds a subscription.
/// </summary>
public sealed partial class CtcPanelViewModel : ViewModelBase, IDisposable
{
    private readonly ICtcPanelCatalog? _catalog;
    private readonly ILayoutEditorCatalog? _editorCatalog;
    private readonly Guid _layoutId;
    private readonly TimeSpan _safetyPollInterval;
    private IDisposable? _liveSub;
    private CancellationTokenSource? _pollCts;
    private bool _disposed;
    private bool _refreshInFlight;
    private bool _refreshPending;

    [ObservableProperty]
    private TrackEditorScene _scene;

    public event EventHandler? SceneRefreshRequested;

    /// <summary>
    /// Default safety-poll interval — push is the primary path and this
    /// only catches missed events.
    /// </summary>
    public static readonly TimeSpan SafetyPollInterval = TimeSpan.FromSeconds(10);

    public CtcPanelViewModel()
        : this(null, null, null)
    {
    }

    public CtcPanelViewModel(
        ICtcPanelCatalog? catalog,
        ILayoutEditorCatalog? editorCatalog,
        ICurrentLayoutContext? layoutContext,
        TimeSpan? safetyPollInterval = null)
    {
        _catalog = catalog;
        _editorCatalog = editorCatalog;
        _safetyPollInterval = safetyPollInterval ?? SafetyPollInterval;
        var current = layoutContext?.Current;
        // Guid.Empty means no layout, which skips the document load; live-state calls still go out
        // with the empty id.
        _layoutId = current?.LayoutId ?? Guid.Empty;
        Title = string.IsNullOrWhiteSpace(current?.LayoutName)
            ? "CTC Dispatcher"
            : "CTC Dispatcher  •  " + current!.LayoutName;
        // Start on a synthetic scene in operational mode; the layout's first
        // panel replaces it once the document has loaded.
        _scene = TrackEditorScene.CreateSynthetic(40, 50, 24);
        _scene.Mode = SwitchboardDisplayMode.Operational;
        Ready = LoadAsync();
    }

    public string Title { get; }

    /// <summary>Completes when the initial load + first refresh are done.</summary>
    public Task Ready { get; }

    public ObservableCollection<string> Log { get; } = new();

    private async Task LoadAsync()
    {
        // Without an editor catalog or a layout the synthetic scene stays and the live overlay
        // runs over it.
        if (_editorCatalog is not null && _layoutId != Guid.Empty)
        {
            try
            {
                var doc = await _editorCatalog.GetDocumentAsync(_layoutId);
                // Only the first panel of the document is shown.
                var panelModel = doc?.Panels.FirstOrDefault();
                if (panelModel is not null)
                {
                    var scene = TrackEditorScene.FromModel(panelModel.ToScene());
                    scene.Mode = SwitchboardDisplayMode.Operational;
                    Scene = scene;
                }
            }
            catch
            {
                // A failed document load leaves the synthetic scene in
                // place — the live-state overlay still runs over it. Never
                // fatal.
            }
        }

        await RefreshAsync();

        // Subscribe AFTER the initial refresh so the first push-driven
        // refresh can never interleave with it.
        if (_catalog is not null && !_disposed)
        {
            _liveSub = _catalog.SubscribeLiveStateChanged(OnLiveStateChanged);
            StartSafetyPoll();
        }
    }

    // ---------------- room state ----------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SourceLabel))]
    private CtcLiveStateKind _source;

    /// <summary>
    /// Loud-degradation flag: with a real physical seam whose feed is
    /// unavailable, the panel shows NO live indications and blocks
    /// route-setting. There is no silent simulated fallback.
    /// </summary>
    [ObservableProperty]
    private bool _physicalUnavailable;

    public string SourceLabel => Source switch
    {
        CtcLiveStateKind.PhysicalLive => "Physical · Live",
        CtcLiveStateKind.PhysicalUnavailable => "Physical · UNAVAILABLE",
        _ => "Simulated",
    };

    [ObservableProperty]
    private string _status = "Loading the dispatcher panel…";

    [ObservableProperty]
    private string _unavailableReason = string.Empty;

    // Route entry: select an entry signal, then an exit signal; the route
    // request goes through the catalog and the status reflects the outcome.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RouteHint))]
    private Guid? _pendingEntrySignalNodeId;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    private bool _isSettingRoute;

    [ObservableProperty]
    private string _routeResult = string.Empty;

    [ObservableProperty]
    private bool _routeSucceeded;

    /// <summary>Completes when the in-flight route request finishes.</summary>
    public Task? LastRouteTask { get; private set; }

    public string RouteHint => PendingEntrySignalNodeId.HasValue
        ? "Entry signal armed — click an exit signal to set the route."
        : "Click an entry signal to begin a route.";

    // ---------------- live-state refresh (push + safety backstop) ----------------

    /// <summary>
    /// The push path: the seam raised "live state changed"; the refresh
    /// runs on the UI thread.
    /// </summary>
    private void OnLiveStateChanged()
    {
        Dispatcher.UIThread.Post(RequestRefresh);
    }

    /// <summary>
    /// The safety backstop: a slow timer-backed poll that catches any
    /// missed push. Stopped by <see cref="Dispose"/>.
    /// </summary>
    private void StartSafetyPoll()
    {
        // Cancels any earlier loop first so at most one poll loop is ever running.
        StopSafetyPoll();
        var cts = new CancellationTokenSource();
        _pollCts = cts;
        _ = SafetyPollLoopAsync(cts.Token);
    }

    private void StopSafetyPoll()
    {
        if (_pollCts is null)
        {
            return;
        }

        // Cancelling wakes WaitForNextTickAsync with OperationCanceledException, which ends the
        // loop and disposes its timer.
        _pollCts.Cancel();
        _pollCts.Dispose();
        _pollCts = null;
    }

    private async Task SafetyPollLoopAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(_safetyPollInterval);
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // The tick runs on the UI thread because the refresh flags and Scene are only
                // touched there; ConfigureAwait(false) above only moves the timer wait off it.
                await Dispatcher.UIThread.InvokeAsync(RunSafetyPollOnce);
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on stop/dispose.
        }
    }

    /// <summary>
    /// The body of one safety-poll tick — a consolidated, awaitable refresh
    /// (public so tests can drive one tick without a wall-clock wait).
    /// </summary>
    public Task RunSafetyPollOnce()
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        RequestRefresh();
        // When a refresh was already running the request only marks it pending, so this returns
        // the in-flight refresh, not the follow-up one.
        return LastRefreshTask ?? Task.CompletedTask;
    }

    /// <summary>Completes when the in-flight refresh finishes.</summary>
    public Task? LastRefreshTask { get; private set; }

    /// <summary>
    /// Consolidates the orders that can overlap: a push landing while a
    /// refresh is already in flight is recorded as "pending" and drives one
    /// more refresh when the current one completes — a deferred push is then
    /// realized, not skipped.
    /// </summary>
    private void RequestRefresh()
    {
        if (_disposed)
        {
            return;
        }

        // A route round trip also defers refreshes, so a push during it is replayed from
        // SetRouteAsync's finally rather than overlapping the request.
        if (_refreshInFlight || IsSettingRoute)
        {
            _refreshPending = true;
            return;
        }

        _ = RefreshAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        if (_catalog is null)
        {
            Status = "Dispatcher offline — no operations seam.";
            return;
        }

        // The command path and RequestRefresh both land here; a second entry while one is running
        // is folded into a single follow-up refresh.
        if (_refreshInFlight)
        {
            _refreshPending = true;
            return;
        }

        _refreshInFlight = true;
        var work = RunRefreshCoreAsync();
        // Published before the await so RunSafetyPollOnce, which calls RequestRefresh
        // synchronously, can hand back the task of the refresh it just started.
        LastRefreshTask = work;
        try
        {
            await work;
        }
        finally
        {
            _refreshInFlight = false;
            // CanRefresh is false while a route is being set; the pending flag then stays set and
            // SetRouteAsync's finally picks it up instead.
            if (_refreshPending && !_disposed && CanRefresh())
            {
                _refreshPending = false;
                _ = RefreshAsync();
            }
        }
    }

    private async Task RunRefreshCoreAsync()
    {
        CtcLiveState state;
        try
        {
            state = await _catalog!.GetLiveStateAsync(_layoutId);
        }
        catch (Exception e)
        {
            // A failed read is shown as an unavailable feed, so the panel degrades loudly instead
            // of keeping the last indications.
            ApplyLiveState(CtcLiveState.Unavailable("Live-state read failed: " + e.Message));
            return;
        }

        ApplyLiveState(state);
    }

    private bool CanRefresh() => !IsSettingRoute;

    private void ApplyLiveState(CtcLiveState state)
    {
        // Physical seam with its feed down: LOUD degradation — no silent
        // simulated fallback. The panel shows no live indications and
        // blocks route-setting.
        Source = state.Source;
        PhysicalUnavailable = state.IsUnavailable;
        UnavailableReason = state.Reason ?? string.Empty;

        if (state.IsUnavailable)
        {
            // Clear every cell's dynamic state FIRST, then publish the
            // unavailable status, so no stale indications stay painted
            // over a degraded feed.
            foreach (var c in Scene.AllCells())
            {
                var clear = c;
                // SetCell takes the cell by ref and the foreach variable cannot be passed by ref,
                // hence the local copy; the same applies at cell2 below.
                Scene.SetCell(ref clear, null);
            }

            // A half-armed route and a lit route path would be stale over a feed that is down, so
            // both are dropped along with the indications.
            ClearPendingRoute();
            ClearRouteHighlight();
            Status = "PHYSICAL FEED UNAVAILABLE — the panel is degraded; " +
                     "no live indications, route-setting disabled.";
            AddLog("Physical feed unavailable — " + UnavailableReason);
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Each panel cell that carries a graph node id gets its live signal
        // aspect / block occupancy / switch position as dynamic state.
        // Cells WITHOUT a graph node id are left untouched.
        foreach (var cell in Scene.AllCells())
        {
            if (cell.GraphNodeId is not { } nodeId)
            {
                continue;
            }

            TurnoutPosition? turnout = null;
            SignalAspect? aspect = null;
            BlockOccupancy? block = null;

            // A position or aspect name that does not parse as the enum, case-insensitively, is
            // treated as absent for that cell rather than failing the refresh.
            if (state.TurnoutPositions.TryGetValue(nodeId, out var posName) &&
                Enum.TryParse<TurnoutPosition>(posName, true, out var pos))
            {
                turnout = pos;
            }

            if (state.SignalAspects.TryGetValue(nodeId, out var aspectName) &&
                Enum.TryParse<SignalAspect>(aspectName, true, out var a))
            {
                aspect = a;
            }

            if (state.BlockStates.TryGetValue(nodeId, out var blockState))
            {
                // Block state is reduced to occupied or clear; any other detail in the block
                // record is not shown.
                block = blockState.IsOccupied ? BlockOccupancy.Occupied : BlockOccupancy.Clear;
            }

            // All three classes absent ⇒ null state, not an empty dynamic
            // state.
            CellDynamicState? overlay = turnout is null && aspect is null && block is null
                ? null
                : new CellDynamicState(turnout, aspect, block);
            var cell2 = cell;
            Scene.SetCell(ref cell2, overlay);
        }

        // Publish status AFTER the overlay applied, counting only the
        // indications that reach a cell of the rendered scene.
        int renderedIndications = 0;
        foreach (var c in Scene.AllCells())
        {
            // Counts cells, not indications: two cells bound to the same node count twice, and a
            // node carrying several kinds still counts once per cell.
            if (c.GraphNodeId is Guid id &&
                (state.SignalAspects.ContainsKey(id) ||
                 state.TurnoutPositions.ContainsKey(id) ||
                 state.BlockStates.ContainsKey(id)))
            {
                renderedIndications++;
            }
        }

        Status = renderedIndications > 0
            ? $"{SourceLabel} — {renderedIndications} live indications overlaid on the rendered interlocking scene."
            : SourceLabel +
              " — no live indications reach the rendered scene (engine idle, or the changed indications belong to other panels). Click an entry signal to set a route.";

        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    public void HandleCellInteraction(Guid cellId, SwitchboardBand band)
    {
        // Only the signal band takes part in route entry: select an entry
        // signal, then an exit signal.
        if (band != SwitchboardBand.Signals)
        {
            return;
        }

        if (PhysicalUnavailable)
        {
            // Loud-degradation contract: with the physical feed down the panel
            // is degraded and blocks route-setting rather than issuing intents
            // the plant cannot act on.
            Status = "Physical feed unavailable — route-setting is disabled until the feed is live.";
            return;
        }

        // EditorCell is a struct, so no match yields the default value whose CellId is Guid.Empty;
        // that is the not-found test below.
        EditorCell cell = Scene.AllCells().FirstOrDefault(c => c.CellId == cellId);
        if (cell.CellId == Guid.Empty)
        {
            return;
        }

        if (cell.GraphNodeId is not { } signalId)
        {
            Status = "That signal isn't bound to the operational graph yet (Save the layout to derive it).";
            return;
        }

        // Three cases: nothing armed arms this signal, the armed signal again cancels, any other
        // signal is the exit and fires the request.
        if (PendingEntrySignalNodeId is null)
        {
            PendingEntrySignalNodeId = signalId;
            Status = "Entry signal armed — click an exit signal to set the route (or click the same signal to cancel).";
            AddLog("Route entry armed: signal " + Short(signalId));
        }
        else if (PendingEntrySignalNodeId == signalId)
        {
            // Cancel the partial selection — clicking the armed signal again.
            ClearPendingRoute();
            Status = "Route cancelled.";
            AddLog("Route entry cleared.");
        }
        else
        {
            // The exit signal click disarms the entry and sends the route
            // request.
            var entrySignalId = PendingEntrySignalNodeId.Value;
            // The entry is disarmed before the request is sent, so a click during the round trip
            // starts a new entry instead of reusing the old one.
            ClearPendingRoute();
            LastRouteTask = SetRouteAsync(entrySignalId, signalId);
        }
    }

    [RelayCommand]
    private void CancelRoute()
    {
        if (PendingEntrySignalNodeId is not null)
        {
            ClearPendingRoute();
            Status = "Route cancelled.";
        }
    }

    private async Task SetRouteAsync(Guid entrySignalNodeId, Guid exitSignalNodeId)
    {
        // Rechecked here because the feed state or an in-flight request can change between the
        // click and this call; a second request while one is running is dropped, not queued.
        if (_catalog is null || PhysicalUnavailable || IsSettingRoute)
        {
            return;
        }

        // Setting this disables RefreshCommand and makes RequestRefresh defer, so no live-state
        // refresh repaints the scene mid-request.
        IsSettingRoute = true;
        Status = $"Setting route {Short(entrySignalNodeId)} → {Short(exitSignalNodeId)}…";
        try
        {
            CtcRouteResult result = await _catalog.RequestRouteAsync(
                _layoutId,
                entrySignalNodeId,
                exitSignalNodeId);

            // On success light the route path; on denial the reason is
            // reported and the highlight cleared.
            RouteSucceeded = result.Success;
            if (result.Success)
            {
                RouteResult = $"Route set — {result.TurnoutsLocked.Count} turnout(s) locked, {result.RoutePath.Count} node(s).";
                Status = RouteResult;
                AddLog(RouteResult);
                HighlightRoute(result.RoutePath);
            }
            else
            {
                RouteResult = "Route denied: " + (result.ErrorMessage ?? "unknown reason");
                Status = RouteResult;
                AddLog(RouteResult);
                ClearRouteHighlight();
            }
        }
        catch (Exception e)
        {
            RouteSucceeded = false;
            RouteResult = "Route request failed: " + e.Message;
            Status = RouteResult;
            AddLog(RouteResult);
            ClearRouteHighlight();
        }
        finally
        {
            IsSettingRoute = false;
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty);

            // Reconcile deferred pushes: a push that arrived WHILE the
            // route round trip was in flight was recorded as pending;
            // realize it now that the round trip completed.
            if (_refreshPending && !_disposed)
            {
                _refreshPending = false;
                RequestRefresh();
            }
        }
    }

    /// <summary>
    /// Lights a SUCCESSFUL route's path over the cells whose
    /// <see cref="EditorCell.GraphNodeId"/> is on the path.
    /// </summary>
    private void HighlightRoute(IReadOnlyList<Guid> routePath)
    {
        // Cleared first so a new successful route never keeps highlights from a previous one; an
        // empty path leaves nothing lit.
        Scene.RouteHighlight.Clear();
        if (routePath.Count == 0)
        {
            return;
        }

        // Set lookup keeps the per-cell test constant-time however long the path is.
        var inPath = new HashSet<Guid>(routePath);
        foreach (var cell in Scene.AllCells())
        {
            if (cell.GraphNodeId is { } id && inPath.Contains(id))
            {
                Scene.RouteHighlight.Add((cell.Row, cell.Col));
            }
        }
    }

    private void ClearRouteHighlight() => Scene.RouteHighlight.Clear();

    private void ClearPendingRoute()
    {
        PendingEntrySignalNodeId = null;
    }

    private void AddLog(string message)
    {
        // Newest entry first; entries past 100 are trimmed from the oldest end.
        Log.Insert(0, $"{DateTime.Now:HH:mm:ss}  {message}");
        while (Log.Count > 100)
        {
            Log.RemoveAt(Log.Count - 1);
        }
    }

    /// <summary>
    /// The first six hex characters of the id, for log and status text only; two ids may share
    /// them.
    /// </summary>
    private static string Short(Guid id) => id.ToString("N")[..6];

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set before tearing down so a poll tick or push already queued on the UI thread becomes a
        // no-op.
        _disposed = true;
        _liveSub?.Dispose();
        _liveSub = null;
        StopSafetyPoll();
    }
}
