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
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Yardmaster page. A track diagram centrepiece with the CTC live-state
/// occupancy overlay, plus the drill-down track / inventory / inbound-outbound
/// lists. The shell's selected layout picks the yard; the diagram goes live
/// once the initial load has completed.
///
/// View-model discipline: every value shown comes from
/// <see cref="IYardmasterCatalog"/>; the only client-side computations
/// are display mapping (occupancy tones, labels) — never reassembled
/// domain truth.
/// </summary>
public sealed partial class YardmasterViewModel : ViewModelBase, IDisposable
{
    public string Title { get; }
    public Task Ready { get; }

    private readonly IYardmasterCatalog? _catalog;
    private readonly ICtcPanelCatalog? _liveStateCatalog;
    private readonly ILayoutEditorCatalog? _editorCatalog;
    private readonly Guid _layoutId;

    /// <summary>
    /// SAFETY NET — not the primary driver. The live-state notification
    /// drives the map; this slow poll is the backstop for a missed
    /// notification.
    /// </summary>
    public static readonly TimeSpan SafetyPollInterval = TimeSpan.FromSeconds(10);
    private readonly TimeSpan _safetyPollInterval;
    private IDisposable? _liveSub;
    private CancellationTokenSource? _pollCts;
    private bool _disposed;
    private bool _mapRefreshInFlight;
    private bool _mapRefreshPending;

    private Guid _yardLocationId;

    public YardmasterViewModel() : this(null, null, null, null) { }

    public YardmasterViewModel(
        IYardmasterCatalog? catalog,
        ICtcPanelCatalog? liveStateCatalog,
        ILayoutEditorCatalog? editorCatalog,
        ICurrentLayoutContext? layoutContext,
        TimeSpan? safetyPollInterval = null)
    {
        _catalog = catalog;
        _liveStateCatalog = liveStateCatalog;
        _editorCatalog = editorCatalog;
        _safetyPollInterval = safetyPollInterval ?? SafetyPollInterval;
        var selection = layoutContext?.Current;
        // Guid.Empty marks no selected layout; editor panels and track details are then never
        // requested, while the yard snapshot and live state are still read with the empty id.
        _layoutId = selection?.LayoutId ?? Guid.Empty;
        Title = string.IsNullOrWhiteSpace(selection?.LayoutName)
            ? "Yardmaster"
            : $"Yardmaster  •  {selection?.LayoutName}";

        // Synthetic geometry until the layout's editor document is read.
        // The scene's only domain inputs are the dynamic state —
        // CTC occupancy — fed live below.
        _scene = TrackEditorScene.CreateSynthetic(40, 50, 24);
        // The same mode is applied to any panel loaded later in LoadAsync, so the diagram never
        // switches modes mid-session.
        _scene.Mode = NorraTia.Application.RailCommand.CellRendering.SwitchboardDisplayMode.AllSystems;

        // Started from the constructor and exposed as Ready so callers and tests can await the
        // whole initial sequence; exceptions from the snapshot read are caught inside
        // RefreshDataAsync.
        Ready = LoadAsync();
    }

    /// <summary>
    /// Centrepiece diagram. Starts synthetic; the selected layout's first
    /// editor panel replaces it when one can be read. Best-effort: a failed
    /// read simply keeps the initial scene.
    /// </summary>
    [ObservableProperty]
    private TrackEditorScene _scene;

    public ObservableCollection<YardKpi> Kpis { get; } = new();
    public ObservableCollection<YardTrackOccupancy> Occupancy { get; } = new();
    public ObservableCollection<YardClassificationCut> Classification { get; } = new();
    public ObservableCollection<YardTrain> Inbound { get; } = new();
    public ObservableCollection<YardTrain> Outbound { get; } = new();
    public ObservableCollection<YardInventoryGroup> InventoryByTrack { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderSubtitle), nameof(OnHandLabel))]
    private bool _hasYard;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HeaderSubtitle), nameof(OnHandLabel))]
    private YardOverview? _overview;

    [ObservableProperty]
    private bool _trackDrawerOpen;

    [ObservableProperty]
    private bool _trackDetailLoading;

    [ObservableProperty]
    private YardTrackDetail? _trackDetail;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MapSourceLabel))]
    private CtcLiveStateKind _mapSource;

    [ObservableProperty]
    private bool _mapUnavailable;

    [ObservableProperty]
    private string _mapUnavailableReason = string.Empty;

    [ObservableProperty]
    private string _mapStatus = "Loading the yard diagram…";

    // Scene-refresh signal for the canvas host — UI control only,
    // not a backend mutation.
    public event EventHandler? SceneRefreshRequested;

    public string? HeaderSubtitle => Overview is null
        ? "Classification yard — tracks, cuts, inbound / outbound"
        : $"{Overview.YardName} · {Overview.YardType}";

    public string OnHandLabel => Overview is null
        ? string.Empty
        : $"{Overview.CurrentCarCount} cars on hand";

    public string MapSourceLabel => MapSource switch
    {
        CtcLiveStateKind.PhysicalLive => "Physical · Live",
        CtcLiveStateKind.PhysicalUnavailable => "Physical · UNAVAILABLE",
        _ => "Simulated",
    };

    /// <summary>
    /// Initial load: the yard snapshot first, then the layout's editor
    /// panel (if any) as the centrepiece, then the first map refresh, and
    /// only then the live-state subscription and the safety poll.
    /// </summary>
    private async Task LoadAsync()
    {
        await RefreshDataAsync();
        // The layout's first editor panel wins over the synthetic layout.
        if (_editorCatalog is not null && _layoutId != Guid.Empty)
        {
            try
            {
                var document = await _editorCatalog.GetDocumentAsync(_layoutId);
                var panel = document?.Panels.FirstOrDefault();
                if (panel is not null)
                {
                    // Only the first panel of the document is used; later panels are ignored. The
                    // display mode is set again because the new scene does not take it from the
                    // synthetic one.
                    var fresh = TrackEditorScene.FromModel(panel.ToScene());
                    fresh.Mode = NorraTia.Application.RailCommand.CellRendering.SwitchboardDisplayMode.AllSystems;
                    Scene = fresh;
                }
            }
            catch
            {
                // a failed read keeps the synthetic scene.
            }
        }
        await RefreshMapAsync();
        // Subscribe only AFTER the initial map refresh has rendered; the
        // safety poll repaints within one tick if a notification is missed.
        if (_liveStateCatalog is not null && !_disposed)
        {
            // Subscribing after the first refresh means a change before this point is not
            // delivered, but the safety poll picks it up within one interval.
            _liveSub = _liveStateCatalog.SubscribeLiveStateChanged(OnLiveStateChanged);
            StartSafetyPoll();
        }
    }

    // ---- live yard snapshot ----

    [ObservableProperty]
    private bool _isLoading = true;

    [RelayCommand]
    private async Task RefreshDataAsync()
    {
        if (_catalog is null)
        {
            IsLoading = false;
            HasYard = false;
            return;
        }
        // IsLoading starts true, so the first call only re-asserts it; later manual refreshes flip
        // it back on for the duration of the read.
        IsLoading = true;
        LoadError = null;
        try
        {
            var s = await _catalog.GetYardAsync(_layoutId);
            ApplyDataSnapshot(s);
        }
        catch (Exception ex)
        {
            LoadError = ex.Message;
            HasYard = false;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [ObservableProperty]
    private string? _loadError;

    private void ApplyDataSnapshot(YardSnapshot snapshot)
    {
        Overview = snapshot.Overview;
        HasYard = snapshot.HasYard;
        // Guid.Empty when the snapshot carries no overview.
        _yardLocationId = snapshot.Overview?.YardLocationId ?? Guid.Empty;

        Kpis.Clear();
        foreach (var k in BuildKpis(snapshot.Overview)) Kpis.Add(k);

        Occupancy.Clear();
        foreach (var t in snapshot.Occupancy) Occupancy.Add(t);

        Classification.Clear();
        foreach (var cut in snapshot.Classification) Classification.Add(cut);

        Inbound.Clear();
        Outbound.Clear();
        var ad = snapshot.ArrivalDeparture;
        if (ad is not null)
        {
            foreach (var g in ad.Inbound) Inbound.Add(g);
            foreach (var g in ad.Outbound) Outbound.Add(g);
        }

        InventoryByTrack.Clear();
        // Groups are sorted case-insensitively by track name, so "track 2" and "Track 2" sort
        // together but still form separate groups because GroupBy uses the default comparer.
        foreach (var group in snapshot.Inventory
                     .GroupBy(c => c.TrackName)
                     .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            InventoryByTrack.Add(new YardInventoryGroup(group.Key, group.ToList()));
        }
    }

    /// <summary>
    /// KPI tiles derived from the overview ground truth (display grades,
    /// not verdicts).
    /// </summary>
    private static IReadOnlyList<YardKpi> BuildKpis(YardOverview? o)
    {
        if (o is null) return Array.Empty<YardKpi>();
        // Thresholds are inclusive: exactly 90 is Critical and exactly 60 is Warning; 59.9 is Ok.
        YardKpiTone occupancy = o.UtilizationPercent >= 90m ? YardKpiTone.Critical
            : o.UtilizationPercent >= 60m ? YardKpiTone.Warning
            : YardKpiTone.Good;

        return new[]
        {
            new YardKpi("Tracks", o.TrackCount.ToString(), YardKpiTone.Neutral),
            new YardKpi("Occupancy", $"{o.UtilizationPercent:0.#}%", occupancy),
            new YardKpi("Cars", $"{o.CurrentCarCount}/{o.TotalCarCapacity}", YardKpiTone.Neutral),
            new YardKpi("Near Cap.", o.TracksNearCapacity.ToString(),
                o.TracksNearCapacity > 0 ? YardKpiTone.Warning : YardKpiTone.Neutral),
            new YardKpi("To Classify", o.CarsToClassify.ToString(),
                o.CarsToClassify > 0 ? YardKpiTone.Warning : YardKpiTone.Neutral),
            new YardKpi("In / Out", $"{o.InboundTrainCount} / {o.OutboundTrainCount}", YardKpiTone.Neutral),
        };
    }

    // ---- track drilldown ----

    [RelayCommand]
    private Task OpenTrack(YardTrackOccupancy? track)
        => track is null ? Task.CompletedTask : OpenTrackDetailAsync(track.TrackId);

    [RelayCommand]
    private void CloseTrackDrawer()
    {
        TrackDrawerOpen = false;
        TrackDetail = null;
    }

    public async Task OpenTrackDetailAsync(Guid trackId)
    {
        // With no catalog or layout the drawer is never opened, so no empty loading drawer
        // appears.
        if (_catalog is null || _layoutId == Guid.Empty) return;
        TrackDrawerOpen = true;
        TrackDetailLoading = true;
        // Cleared before the read so a previous track's detail is not shown under the new one
        // while it loads.
        TrackDetail = null;
        try
        {
            TrackDetail = await _catalog.GetTrackDetailAsync(_layoutId, trackId);
        }
        catch
        {
            // A failed read leaves the drawer open with no detail rather than surfacing the error.
            TrackDetail = null;
        }
        finally
        {
            TrackDetailLoading = false;
        }
    }

    // ------------------------------------------------------------------
    // CTC live-state overlay.
    // ------------------------------------------------------------------

    /// <summary>
    /// NOTIFY adapter. Hop to the UI thread, then run the shared
    /// single-flight refresh (the one entry every trigger uses).
    /// </summary>
    private void OnLiveStateChanged()
    {
        // FIRE-AND-FORGET by design: marshals ONE refresh request onto the UI
        // thread, which RequestMapRefresh single-flights (at most one map
        // refresh in flight). A new edge arriving mid-refresh sets the
        // PENDING flag and re-enters once in the tail.
        Dispatcher.UIThread.Post(RequestMapRefresh);
    }

    /// <summary>
    /// Bounded safety net: poll the live-state seam every
    /// <see cref="SafetyPollInterval"/> while this page is alive. The
    /// single-flight <see cref="RefreshMapAsync"/> entry makes the periodic
    /// tick safe alongside the notification push. Cancelled in
    /// <see cref="Dispose"/>. Tests drive a tick via
    /// <see cref="RunSafetyPollOnce"/> without timing dependency.
    /// </summary>
    private void StartSafetyPoll()
    {
        // Cancels any earlier loop so repeated starts never leave two timers driving refreshes.
        StopSafetyPoll();
        var cts = new CancellationTokenSource();
        _pollCts = cts;
        _ = SafetyPollLoopAsync(cts.Token);
    }

    private void StopSafetyPoll()
    {
        if (_pollCts is null) return;
        // Cancelling makes the pending WaitForNextTickAsync throw OperationCanceledException,
        // which the loop treats as normal shutdown.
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
                // The tick resumes off the UI thread because of ConfigureAwait(false); the refresh
                // touches bound properties and the scene, so it is marshalled back.
                await Dispatcher.UIThread.InvokeAsync(RunSafetyPollOnce);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal shutdown — page disposed before the next tick.
        }
    }

    /// <summary>
    /// One deterministic probe pass (same work as a poll tick, no timer
    /// race). Test seam.
    /// </summary>
    public Task RunSafetyPollOnce()
    {
        // A tick already queued on the dispatcher may run after Dispose has cancelled the loop, so
        // the disposed check is needed here as well.
        if (_disposed) return Task.CompletedTask;
        RequestMapRefresh();
        return LastMapRefreshTask ?? Task.CompletedTask;
    }

    /// <summary>The in-flight/most-recent map refresh task once started.</summary>
    public Task? LastMapRefreshTask { get; private set; }

    private void RequestMapRefresh()
    {
        if (_disposed) return;
        if (_mapRefreshInFlight)
        {
            _mapRefreshPending = true;
            return;
        }
        _ = RefreshMapAsync();
    }

    /// <summary>
    /// Live-state paint — UI callers go through the single-flight
    /// <see cref="RequestMapRefresh"/> entry.
    /// </summary>
    [RelayCommand]
    private async Task RefreshMapAsync()
    {
        if (_liveStateCatalog is null)
        {
            MapStatus = "Yard diagram offline — no live operations seam.";
            return;
        }
        // RefreshMapAsync is also bound as a command, so it repeats the single-flight check rather
        // than relying on callers to go through RequestMapRefresh.
        if (_mapRefreshInFlight)
        {
            _mapRefreshPending = true;
            return;
        }
        // The flag is set before the core task starts, so a notification or poll tick arriving
        // while the read is awaited only marks the refresh pending instead of starting a second
        // read that could apply an older state after a newer one.
        _mapRefreshInFlight = true;
        var task = RunMapRefreshCoreAsync();
        // Published before awaiting so RunSafetyPollOnce can return the refresh it just triggered;
        // when a refresh was already running, it returns that one instead.
        LastMapRefreshTask = task;
        try
        {
            await task;
        }
        finally
        {
            _mapRefreshInFlight = false;
            // Any number of requests during one refresh collapse into a single follow-up pass, so
            // a burst of notifications costs at most one extra read. The follow-up is skipped once
            // the page is disposed.
            if (_mapRefreshPending && !_disposed)
            {
                _mapRefreshPending = false;
                _ = RefreshMapAsync();
            }
        }
    }

    private async Task RunMapRefreshCoreAsync()
    {
        CtcLiveState state;
        try
        {
            state = await _liveStateCatalog!.GetLiveStateAsync(_layoutId);
        }
        catch (Exception ex)
        {
            // A failed read is painted as an unavailable feed, which clears every cell, rather
            // than leaving the previous occupancy on screen as if it were still current.
            ApplyLiveState(CtcLiveState.Unavailable($"Live-state read failed: {ex.Message}"));
            return;
        }

        ApplyLiveState(state);
    }

    private void ApplyLiveState(CtcLiveState state)
    {
        MapSource = state.Source;
        MapUnavailable = state.IsUnavailable;
        MapUnavailableReason = state.Reason ?? string.Empty;

        if (state.IsUnavailable)
        {
            // No engine state: the yard map appears with the blocks OFF.
            // Never fabricate occupancy.
            foreach (var cell in Scene.AllCells())
            {
                // SetCell takes the cell by ref, and the foreach iteration variable cannot be
                // passed by ref, so each cell is copied into a local first.
                var cellCopy = cell;
                Scene.SetCell(ref cellCopy, null);
            }
            MapStatus = "Live feed unavailable — the diagram shows no live occupancy. The track list below is the recorded inventory.";
            SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Tolerant match: only cells with a resolved graph node light up.
        foreach (var cell in Scene.AllCells())
        {
            var cellCopy = cell;
            // Cells without a graph node are cleared; cells with a node but no entry in
            // BlockStates get a state with null occupancy, which is distinct from Clear.
            if (cellCopy.GraphNodeId is not { } nodeId)
            {
                Scene.SetCell(ref cellCopy, null);
                continue;
            }

            BlockOccupancy? occupancy = null;
            if (state.BlockStates.TryGetValue(nodeId, out var block))
            {
                occupancy = block.IsOccupied ? BlockOccupancy.Occupied : BlockOccupancy.Clear;
            }
            Scene.SetCell(ref cellCopy, new CellDynamicState(null, null, occupancy));
        }

        // Counts occupied entries across every reported block, including blocks that no cell on
        // the current scene is bound to.
        int occupiedBlocks = state.BlockStates.Values.Count(b => b.IsOccupied);
        MapStatus = occupiedBlocks > 0
            ? $"{MapSourceLabel} — {occupiedBlocks} block(s) reporting live occupancy."
            : $"{MapSourceLabel} — no live occupancy yet (engine idle).";
        SceneRefreshRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // Set first so refreshes queued on the dispatcher or pending in the tail of
        // RefreshMapAsync stop once they observe it.
        _disposed = true;
        _liveSub?.Dispose();
        _liveSub = null;
        StopSafetyPoll();
    }
}
