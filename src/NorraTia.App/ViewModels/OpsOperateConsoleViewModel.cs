using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RailCommand.CellRendering;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The live Ops switchboard console. Renders the selected operational layout through
/// the same cell model as the editor and applies gateway state verbatim — it never
/// recomputes block occupancy, turnout position, or a signal aspect (those are
/// simulation-owned). Clicking the scene throws a turnout only for
/// SIGNALMAN, and only when the cell is bound to a graph node (the switch-level
/// command target).
/// </summary>
/// <remarks>
/// When a local panel provider is wired, a periodic safety poll refreshes the
/// panel source and availability indicators.
/// </remarks>
public sealed partial class OpsOperateConsoleViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Utility safety poll interval for the local panel runtime. Live action
    /// responses remain immediate; this interval only keeps the indicators honest
    /// if CTC drops mid-session.
    /// </summary>
    public static readonly TimeSpan SafetyPollInterval = TimeSpan.FromSeconds(10);

    private readonly IOpsSessionRealtime _realtime;
    private readonly ILayoutEditorCatalog _editorCatalog;
    private readonly ICtcPanelCatalog? _localState;
    private readonly Guid _layoutId;
    private readonly TimeSpan _safetyPollInterval;
    private IDisposable? _liveSub;
    private CancellationTokenSource? _pollCts;
    private bool _disposed;
    // Single-flight guard for the safety poll + startup read. Reentrant timer
    // triggers coalesce into at most ONE follow-up refresh.
    private bool _refreshInFlight;
    private bool _refreshPending;
    /// <summary>The task of the most recent local refresh actually started (awaitable by tests).</summary>
    public Task? LastRefreshTask { get; private set; }

    /// <summary>The layout rendered while browsing this session. Populated on load.</summary>
    [ObservableProperty]
    private TrackEditorScene _scene;

    /// <summary>Operational connection indicator.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectionLabel))]
    private OpsConnectionState _connectionState;

    [ObservableProperty]
    private string _status = "Loading the operating panel…";

    /// <summary>
    /// Where live state COMES FROM (physical CTC, or the simulated provider).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SourceLabel))]
    private CtcLiveStateKind _source;

    /// <summary>
    /// True when physical CTC was requested but its feed/backend is unreachable: the
    /// console must show this clearly and must NOT present stale/invented live data.
    /// Turnout throws are also gated on this so a degraded panel cannot be driven.
    /// </summary>
    [ObservableProperty]
    private bool _physicalUnavailable;

    /// <summary>The reason shown when <see cref="PhysicalUnavailable"/> is true.</summary>
    [ObservableProperty]
    private string _unavailableReason = string.Empty;

    /// <summary>The trains currently present in the session.</summary>
    public ObservableCollection<OpsTrainRow> Trains { get; } = new();

    /// <summary>The operational-activity log.</summary>
    public ObservableCollection<OpsSessionActivity> Activity { get; } = new();

    public event EventHandler? LeaveRequested;
    public event EventHandler? SceneRefreshRequested;

    /// <summary>Design-time ctor.</summary>
    public OpsOperateConsoleViewModel()
        : this(new NullRealtime(), default, editorCatalog: null, layoutContext: null)
    {
    }

    public OpsOperateConsoleViewModel(
        IOpsSessionRealtime realtime,
        AuthorityLevel authority,
        ILayoutEditorCatalog? editorCatalog,
        ICurrentLayoutContext? layoutContext)
        : this(realtime, authority, editorCatalog, layoutContext, localState: null)
    {
    }

    public OpsOperateConsoleViewModel(
        IOpsSessionRealtime realtime,
        AuthorityLevel authority,
        ILayoutEditorCatalog? editorCatalog,
        ICurrentLayoutContext? layoutContext,
        ICtcPanelCatalog? localState,
        TimeSpan? safetyPollInterval = null)
    {
        _realtime = realtime;
        // When editorCatalog is null, this field holds null despite being declared non-nullable.
        // LoadAsync checks for null before using it.
        _editorCatalog = editorCatalog!;
        _localState = localState;
        _safetyPollInterval = safetyPollInterval ?? SafetyPollInterval;
        Authority = authority;
        var current = layoutContext?.Current;
        // Without a layout context, the id is Guid.Empty. LoadAsync then skips the document load
        // and keeps the synthetic scene.
        _layoutId = current?.LayoutId ?? Guid.Empty;
        Title = string.IsNullOrWhiteSpace(current?.LayoutName)
            ? "Operating"
            : $"Operating  •  {current!.LayoutName}  —  {authority}";

        // Start from a synthetic empty scene; LoadAsync swaps in the real one.
        _scene = TrackEditorScene.CreateSynthetic(40, 50, cellSize: 24);
        _scene.Mode = SwitchboardDisplayMode.Operating;

        _realtime.StateReceived += OnStateReceived;
        _realtime.ActivityReceived += OnActivity;
        _realtime.StateChanged += OnConnectionChanged;
        // The field is set directly so no change notification is raised during construction.
        _connectionState = _realtime.State;
        // Load starts inside the constructor. Event handlers are attached before it runs so no
        // push arriving during load is missed.
        Ready = LoadAsync();
    }

    public string Title { get; }

    public AuthorityLevel Authority { get; }

    /// <summary>True when the viewer's authority permits clicking turnouts.</summary>
    public bool CanOperate => Authority >= AuthorityLevel.Signalman;

    /// <summary>Completes once the scene has loaded and the current state has been requested.</summary>
    public Task Ready { get; }

    /// <summary>True when at least one train is present.</summary>
    public bool HasTrains => Trains.Count > 0;

    /// <summary>Human-readable source for the status banner.</summary>
    public string SourceLabel => Source switch
    {
        CtcLiveStateKind.PhysicalLive => "Physical · Live",
        CtcLiveStateKind.PhysicalUnavailable => "Physical · UNAVAILABLE",
        _ => "Simulated",
    };

    /// <summary>Human-readable connection label for the console header.</summary>
    public string ConnectionLabel => ConnectionState switch
    {
        OpsConnectionState.Connecting => "Connecting…",
        OpsConnectionState.Connected => "Live · Multiplayer",
        OpsConnectionState.Reconnecting => "Reconnecting…",
        _ => "Local",
    };

    private async Task LoadAsync()
    {
        if (_editorCatalog is not null && _layoutId != Guid.Empty)
        {
            try
            {
                var document = await _editorCatalog.GetDocumentAsync(_layoutId);
                var panel = document?.Panels.FirstOrDefault();
                if (panel is not null)
                {
                    var scene = TrackEditorScene.FromModel(panel.ToScene());
                    scene.Mode = SwitchboardDisplayMode.Operating;
                    Scene = scene;
                }
            }
            catch
            {
                // Ignore — the console renders the empty synthetic scene; the gateway
                // still pushes whatever state exists.
            }
        }

        // Read the local panel state first (no-op when no provider is wired).
        await RefreshLocalStateAsync();

        // Apply the realtime layout state when there is no local provider, or when the
        // realtime client already holds a layout state.
        if (_localState is null || !ReferenceEquals(_realtime.LayoutState, OpsLayoutState.Empty))
        {
            OnStateReceived(this, _realtime.LayoutState);
        }
        await _realtime.RequestStateAsync();
        if (_localState is null)
        {
            Status = CanOperate ? "Live — click a turnout to throw it." : "Live — observing (emergency stop available).";
        }

        // The poll starts only after the initial read and state request have finished, and never
        // after Dispose. Dispose can run while LoadAsync is still awaiting, and starting the poll
        // then would leave a loop that nothing stops.
        if (_localState is not null && !_disposed)
        {
            StartSafetyPoll();
        }
    }

    /// <summary>
    /// Run one safety poll (test hook): reads the configured
    /// <see cref="ICtcPanelCatalog"/> and re-applies it through <see cref="ApplyLocalState"/>.
    /// Does not sleep. Returns a completed task once the console is disposed.
    /// </summary>
    public Task RunSafetyPollOnce()
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        return RefreshLocalStateAsync();
    }

    private async Task RefreshLocalStateAsync()
    {
        if (_localState is null)
        {
            return;
        }

        // A trigger that arrives during a refresh only marks a follow-up as pending and returns.
        // The caller therefore gets a completed task rather than the refresh it asked for; tests
        // await LastRefreshTask instead.
        if (_refreshInFlight)
        {
            _refreshPending = true;
            return;
        }

        // The flag is set before the core task starts so a re-entrant call made while it runs sees
        // it. Both flags are read and written without locks, which relies on every caller running
        // on the UI thread.
        _refreshInFlight = true;
        var task = RunLocalRefreshCoreAsync();
        LastRefreshTask = task;
        try
        {
            await task;
        }
        finally
        {
            _refreshInFlight = false;
            // Coalesce one follow-up (but never a re-entrant loop on the UI thread).
            if (_refreshPending && !_disposed)
            {
                _refreshPending = false;
                // The follow-up is fire-and-forget so this finally block returns without awaiting
                // a second refresh. Only one extra refresh runs however many triggers arrived
                // while the first was in flight, and none runs after disposal.
                _ = RefreshLocalStateAsync();
            }
        }
    }

    private async Task RunLocalRefreshCoreAsync()
    {
        CtcLiveState local;
        try
        {
            local = await _localState!.GetLiveStateAsync(_layoutId);
        }
        catch (Exception ex)
        {
            // A failed read is turned into an Unavailable state, so the exception never escapes
            // the poll loop and the panel shows as degraded instead.
            ApplyLocalState(CtcLiveState.Unavailable("Live-state read failed: " + ex.Message));
            return;
        }

        ApplyLocalState(local);
    }

    private void ApplyLocalState(CtcLiveState state)
    {
        Source = state.Source;
        PhysicalUnavailable = state.IsUnavailable;
        UnavailableReason = state.Reason ?? string.Empty;

        // Clearing the trains and returning here leaves the previous live state unapplied.
        // OnStateReceived also drops gateway pushes while PhysicalUnavailable is true.
        if (state.IsUnavailable)
        {
            // Every cell is reset to its default dynamic state, so no stale turnout or aspect
            // stays on screen while the feed is down.
            foreach (var cell in Scene.AllCells())
            {
                var target = cell;
                Scene.SetCell(ref target, default(CellDynamicState));
            }

            Trains.Clear();
            OnPropertyChanged(nameof(HasTrains));
            Status = "PHYSICAL FEED UNAVAILABLE — the panel is degraded; no live indications presented.";
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        // LIVE: project into the existing OpsLayoutState shape and reuse the
        // ApplyState path.
        ApplyState(MapLocalToLayoutState(state));
        Status = CanOperate
            ? "Live — click a turnout to throw it."
            : "Live — observing (emergency stop available).";
    }

    /// <summary>
    /// Blocks are projected into the OpsLayoutState shape so that the local provider and the
    /// gateway share the ApplyState path.
    /// </summary>
    private static OpsLayoutState MapLocalToLayoutState(CtcLiveState state)
    {
        // Only occupied blocks that report a real occupying train id become train
        // rows, one row per train.
        var trains = state.BlockStates
            .Where(kv => kv.Value.IsOccupied && kv.Value.OccupyingTrainId is Guid id && id != Guid.Empty)
            .Select(kv => new OpsTrainState(
                kv.Value.OccupyingTrainId!.Value,
                string.IsNullOrWhiteSpace(kv.Value.OccupyingTrainName)
                    ? kv.Value.OccupyingTrainId!.Value.ToString("N")[..6]
                    : kv.Value.OccupyingTrainName!,
                0,
                "Forward",
                kv.Key))
            .GroupBy(t => t.TrainId)
            .Select(g => g.First())
            .ToList();

        return new OpsLayoutState(
            new Dictionary<Guid, string>(state.TurnoutPositions),      // node id -> position label
            state.BlockStates.ToDictionary(kv => kv.Key, kv => kv.Value.IsOccupied),
            new Dictionary<Guid, string>(state.SignalAspects),
            trains);
    }

    private void ApplyState(OpsLayoutState state)
    {
        // Apply gateway state verbatim onto matching cells (simulation-owned values.)
        foreach (var cell in Scene.AllCells())
        {
            if (cell.GraphNodeId.HasValue && Guid.TryParse(cell.GraphNodeId.Value.ToString(), out var nodeId))
            {
                TurnoutPosition? turnout = null;
                // Position and aspect labels are parsed case-insensitively. An unknown or missing
                // label becomes null for that cell instead of failing the whole update.
                if (state.TurnoutPositions.TryGetValue(nodeId, out var pos) && Enum.TryParse<TurnoutPosition>(pos, ignoreCase: true, out var p))
                {
                    turnout = p;
                }

                SignalAspect? aspect = null;
                if (state.SignalAspects.TryGetValue(nodeId, out var asp) && Enum.TryParse<SignalAspect>(asp, ignoreCase: true, out var a))
                {
                    aspect = a;
                }

                BlockOccupancy? occupancy = state.BlockOccupancy.TryGetValue(nodeId, out var occupied)
                    ? occupied ? BlockOccupancy.Occupied : BlockOccupancy.Clear
                    : null;

                var target = cell;
                // The dynamic state is replaced as a whole, so a node absent from this update
                // loses its previous turnout, aspect and occupancy. Cells with no graph node keep
                // their state.
                Scene.SetCell(ref target, new CellDynamicState(turnout, aspect, occupancy));
            }
        }

        // Reconcile the visible train rows against the authoritative list: keep
        // existing ones, add new ones, drop ones that left the session.
        var current = state.Trains.ToDictionary(t => t.TrainId);
        // Rows are removed in reverse so RemoveAt does not shift the indexes still to be visited.
        // Rows that are kept are not updated from the new state.
        for (var i = Trains.Count - 1; i >= 0; i--)
        {
            if (!current.ContainsKey(Trains[i].TrainId))
            {
                Trains.RemoveAt(i);
            }
        }

        var known = Trains.Select(r => r.TrainId).ToHashSet();
        foreach (var t in state.Trains)
        {
            if (!known.Contains(t.TrainId))
            {
                Trains.Add(new OpsTrainRow(t));
            }
        }

        OnPropertyChanged(nameof(HasTrains));
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Handles a single click from the embedded scene view.</summary>
    public void HandleCellInteraction(Guid cellId, SwitchboardBand band)
    {
        // Clicks outside the switch zone, or from viewers below Signalman, are ignored silently
        // without a status message.
        if (!CanOperate || band != SwitchboardBand.SwitchZone)
        {
            return;
        }

        if (PhysicalUnavailable)
        {
            Status = "Physical feed unavailable — turnout control is disabled until the feed is live.";
            return;
        }

        var cell = Scene.AllCells().FirstOrDefault(c => c.CellId == cellId);
        // FirstOrDefault on the cell struct returns a default cell whose CellId is Guid.Empty,
        // which here means no match.
        if (cell.CellId == Guid.Empty)
        {
            return;
        }

        if (cell.GraphNodeId is not Guid nodeId)
        {
            // Not bound to a graph node: there is no command target to address.
            Status = "That turnout isn't bound to the operational graph yet (Save the layout to derive it).";
            return;
        }

        var state = Scene.StateAt(cell.Row, cell.Col);
        // The hub sets the position it is handed, so the click asks for the other one: a reversed
        // turnout goes normal, any other goes reverse.
        var target = state.Turnout == TurnoutPosition.Reverse ? TurnoutPosition.Normal : TurnoutPosition.Reverse;
        // The send is fire-and-forget. The console does not repaint the turnout itself but waits
        // for the resulting state to arrive from the gateway or the poll.
        _ = _realtime.ThrowTurnoutAsync(nodeId, target);
    }

    [RelayCommand]
    private Task EmergencyStopAll() => _realtime.EmergencyStopAsync(null);

    [RelayCommand]
    private Task EmergencyStopTrain(OpsTrainRow? train)
        => train is null ? Task.CompletedTask : _realtime.EmergencyStopAsync(train.TrainId);

    /// <summary>Applies the row's current throttle value for one train (mobile ops panel).</summary>
    [RelayCommand]
    private Task ApplyThrottle(OpsTrainRow? train)
    {
        // Throttle changes need Signalman authority, but the emergency-stop commands above are not
        // gated by authority.
        if (!CanOperate || train is null) return Task.CompletedTask;
        // An unrecognised direction string falls back to Forward.
        var direction = Enum.TryParse<Direction>(train.Direction, ignoreCase: true, out var d)
            ? d
            : Direction.Forward;
        return _realtime.SetThrottleAsync(train.TrainId, train.Speed, direction);
    }

    /// <summary>Toggles a decoder function (F0..F28) on one train.</summary>
    [RelayCommand]
    private Task ToggleFunction(OpsFunctionButton? button)
    {
        // Only function numbers 0 to 28 are forwarded; anything else is dropped.
        if (button is null || button.Number is < 0 or > 28) return Task.CompletedTask;
        // Viewers without operating authority can't drive functions: revert the toggle.
        if (!CanOperate)
        {
            // The bound toggle has already flipped IsOn, so flipping it back restores the view
            // without sending anything.
            button.IsOn = !button.IsOn;
            return Task.CompletedTask;
        }

        return _realtime.SetFunctionAsync(button.TrainId, button.Number, button.IsOn);
    }

    [RelayCommand]
    private async Task Leave()
    {
        // LeaveRequested fires only after the leave call completes, and does not fire if that call
        // throws.
        await _realtime.LeaveAsync();
        LeaveRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Applies a layout state pushed by the realtime gateway.</summary>
    private void OnStateReceived(object? sender, OpsLayoutState state)
    {
        // While the physical feed is unavailable, gateway state must not be painted
        // over the degraded panel.
        if (PhysicalUnavailable)
        {
            return;
        }

        ApplyState(state);
    }

    private void OnActivity(object? sender, OpsSessionActivity activity)
    {
        Activity.Add(activity);
    }

    /// <summary>Reacts to a connection state change from the realtime client.</summary>
    private void OnConnectionChanged(object? sender, OpsConnectionState state)
    {
        ConnectionState = state;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so a repeat call, a pending follow-up refresh or RunSafetyPollOnce
        // sees disposal immediately. Unsubscribing stops further gateway updates to this instance.
        _disposed = true;
        _realtime.StateReceived -= OnStateReceived;
        _realtime.ActivityReceived -= OnActivity;
        _realtime.StateChanged -= OnConnectionChanged;
        StopSafetyPoll();
        _liveSub?.Dispose();
        _liveSub = null;
        // Leaving is fire-and-forget because Dispose is synchronous.
        _ = _realtime.LeaveAsync();
    }

    /// <summary>Starts the background <see cref="SafetyPollInterval"/> poll.</summary>
    private void StartSafetyPoll()
    {
        // Cancelling any earlier loop first keeps at most one poll loop alive per console.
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

        _pollCts.Cancel();
        _pollCts.Dispose();
        _pollCts = null;
    }

    private async Task SafetyPollLoopAsync(CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(_safetyPollInterval);
            // WaitForNextTickAsync throws OperationCanceledException once StopSafetyPoll cancels
            // the token, and the catch below swallows it. If ticks are missed while a refresh is
            // slow, they collapse into one rather than queueing up.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                // The timer continuation runs off the UI thread because of ConfigureAwait(false).
                // Marshalling back through the dispatcher keeps the single-flight flags and the
                // bound collections on the UI thread. Awaiting the outer call does not wait for
                // the inner refresh to finish.
                await Dispatcher.UIThread.InvokeAsync(() => RefreshLocalStateAsync());
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    // ---- tiny no-op implementations for a standalone design-time instance -------------

    private sealed class NullRealtime : IOpsSessionRealtime, IAsyncDisposable
    {
        /// <summary>
        /// The design-time client is always Disconnected, which ConnectionLabel shows as "Local".
        /// Its events ignore subscribers and its commands complete immediately.
        /// </summary>
        public OpsConnectionState State => OpsConnectionState.Disconnected;

        // No session layout can ever be known here.
        public OpsLayoutState LayoutState => OpsLayoutState.Empty;

        public event EventHandler<OpsConnectionState>? StateChanged
        {
            add { }
            remove { }
        }

        public event EventHandler<OpsSessionActivity>? ActivityReceived
        {
            add { }
            remove { }
        }

        public event EventHandler<OpsLayoutState>? StateReceived
        {
            add { }
            remove { }
        }

        public Task ConnectAsync(Guid sessionId, AuthorityLevel authority, CancellationToken ct = default)
            => Task.CompletedTask;

        public Task LeaveAsync(CancellationToken ct = default) => Task.CompletedTask;

        public Task ThrowTurnoutAsync(Guid n, TurnoutPosition p, CancellationToken ct = default) => Task.CompletedTask;

        public Task SetThrottleAsync(Guid t, int s, Direction d, CancellationToken ct = default) => Task.CompletedTask;

        public Task SetFunctionAsync(Guid t, int f, bool on, CancellationToken ct = default) => Task.CompletedTask;

        public Task EmergencyStopAsync(Guid? t, CancellationToken ct = default) => Task.CompletedTask;

        public Task RequestStateAsync(CancellationToken ct = default) => Task.CompletedTask;

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
