/*
 * Runs a multiplayer operations-session panel. The constructor reads the current layout, builds
 * the authority and era choices, subscribes to the live connection's events and starts loading
 * joinable sessions. Create and both join commands end in JoinAndConnectAsync, which joins through
 * the catalog, records ActiveSessionId, connects the live channel and loads the roster. Live
 * events then update ConnectionState and Activity and reload the roster when someone joins or
 * leaves. EnterOperate marks a handoff and raises EnterOperateRequested, and Dispose unsubscribes
 * and leaves unless that handoff happened.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The operations-session flow as a shell section: create a multiplayer session or join
/// one from the active list, manage the live roster, watch the activity feed, and leave.
/// Enter Operate headquarters hands the session's live connection over through
/// <see cref="OpsEnterOperateArgs"/> so Dispatch can be opened on it.
/// </summary>
public sealed partial class OpsSessionPanelViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// When null, the create, join, list and roster actions return early or only report a status.
    /// </summary>
    private readonly IOpsSessionCatalog? _catalog;
    /// <summary>
    /// When null, a join marks the panel Connected directly, Enter Operate stays disabled, and
    /// Dispose does nothing.
    /// </summary>
    private readonly IOpsSessionRealtime? _realtime;
    /// <summary>
    /// This is Guid.Empty when there is no current layout, which makes CreateAsync refuse to create
    /// a session.
    /// </summary>
    private readonly Guid _layoutId;
    /// <summary>
    /// EnterOperate sets this, and nothing here clears it again; Dispose reads it to decide whether
    /// to leave the session.
    /// </summary>
    private bool _handedOff;

    /// <summary>
    /// SelectAuthority also keeps the IsSelected flags of the Authorities list in step with this
    /// value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanEnterOperate))]
    [NotifyCanExecuteChangedFor(nameof(EnterOperateCommand))]
    private AuthorityChoice? _selectedAuthority;

    [ObservableProperty]
    private EraOption _selectedEra;

    [ObservableProperty]
    private string _sessionName;

    [ObservableProperty]
    private string _joinSessionId = string.Empty;

    /// <summary>
    /// This comes from the live StateChanged event, or is set directly after a catalog-only join
    /// and on leave.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLeave))]
    [NotifyPropertyChangedFor(nameof(ConnectionLabel))]
    private OpsConnectionState _connectionState = OpsConnectionState.Disconnected;

    /// <summary>
    /// Guid.Empty means not in a session; IsInSession, CanLeave and CanEnterOperate all derive from
    /// it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInSession))]
    [NotifyPropertyChangedFor(nameof(CanLeave))]
    [NotifyPropertyChangedFor(nameof(CanEnterOperate))]
    [NotifyCanExecuteChangedFor(nameof(EnterOperateCommand))]
    private Guid _activeSessionId;

    /// <summary>
    /// This is true while a create, join or leave is running, and it disables Leave and Enter
    /// Operate until that finishes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanLeave))]
    [NotifyPropertyChangedFor(nameof(CanEnterOperate))]
    [NotifyCanExecuteChangedFor(nameof(EnterOperateCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _status = "Create a multiplayer operations session, or join one by id.";

    /// <summary>The live-ops feed of session activity.</summary>
    public ObservableCollection<OpsSessionActivity> Activity { get; } = new();

    /// <summary>Active sessions, offered for a direct join.</summary>
    public ObservableCollection<OpsSessionSummary> JoinableSessions { get; } = new();

    /// <summary>The current session's roster, refreshed on demand and on join/left events.</summary>
    public ObservableCollection<OpsParticipant> Roster { get; } = new();

    /// <summary>
    /// Raised when Enter Operate headquarters hands the live connection over to Dispatch —
    /// this view model no longer leaves the session on dispose from that point.
    /// </summary>
    public event EventHandler<OpsEnterOperateArgs>? EnterOperateRequested;

    /// <summary>
    /// With no services the panel still builds its choices, but every catalog action returns early
    /// and Ready completes at once.
    /// </summary>
    public OpsSessionPanelViewModel()
        : this(catalog: null, realtime: null, layoutContext: null)
    {
    }

    public OpsSessionPanelViewModel(
        IOpsSessionCatalog? catalog,
        IOpsSessionRealtime? realtime,
        ICurrentLayoutContext? layoutContext)
    {
        _catalog = catalog;
        _realtime = realtime;

        var layout = layoutContext?.Current;
        _layoutId = layout?.LayoutId ?? Guid.Empty;
        LayoutName = layout?.LayoutName;
        // A layout named "Valley Line" gives "Valley Line ops"; a missing or blank name gives
        // "Operations session".
        _sessionName = string.IsNullOrWhiteSpace(LayoutName) ? "Operations session" : LayoutName + " ops";

        Authorities = new List<AuthorityChoice>
        {
            new(AuthorityLevel.Observer, "Observer", "Watch the session; can issue an emergency stop only."),
            new(AuthorityLevel.Operator, "Operator", "Operate assigned equipment — throttle and switches."),
            new(AuthorityLevel.Supervisor, "Supervisor", "Supervise operators and override in your territory."),
            new(AuthorityLevel.Controller, "Controller", "Full authority — dispatching, routing, emergency stops."),
        };
        // There is one option per dated RailroadEra value (EarlySteam..Current), in enum declaration
        // order; Modern is preselected, as on the start wizard.
        Eras = Enum.GetValues<Domain.Enums.RailroadEra>().Where(e => e <= Domain.Enums.RailroadEra.Current).Select(EraOption.For).ToList();
        // First throws if no listed era is Modern, so Modern must compare at or below Current.
        _selectedEra = Eras.First(e => e.Era == Domain.Enums.RailroadEra.Modern);
        // This calls the command method, not the property, so the Operator choice also gets its
        // IsSelected flag.
        SelectAuthority(Authorities.First(a => a.Authority == AuthorityLevel.Operator));

        // Dispose removes both of these handlers.
        if (_realtime is not null)
        {
            _realtime.StateChanged += OnRealtimeStateChanged;
            _realtime.ActivityReceived += OnRealtimeActivity;
        }

        // Surface active sessions as soon as the panel opens.
        Ready = LoadJoinableAsync();
    }

    /// <summary>Completes once the panel's initial joinable-session load finishes.</summary>
    public Task Ready { get; }

    public string? LayoutName { get; }
    public IReadOnlyList<AuthorityChoice> Authorities { get; }
    public IReadOnlyList<EraOption> Eras { get; }
    /// <summary>
    /// Changes to the collection don't raise this; LoadJoinableAsync raises it by hand.
    /// </summary>
    public bool HasJoinableSessions => JoinableSessions.Count > 0;
    public bool RosterIsEmpty => Roster.Count == 0;

    public bool IsInSession => ActiveSessionId != Guid.Empty;
    public bool CanLeave => IsInSession && !IsBusy;

    /// <summary>
    /// The attributes on SelectedAuthority, ActiveSessionId and IsBusy recompute this value and
    /// re-query EnterOperateCommand.
    /// </summary>
    public bool CanEnterOperate =>
        _realtime is not null && SelectedAuthority is not null && IsInSession && !IsBusy;

    /// <summary>
    /// Disconnected, and any state not listed here, shows "Not connected".
    /// </summary>
    public string ConnectionLabel => ConnectionState switch
    {
        OpsConnectionState.Connecting => "Connecting…",
        OpsConnectionState.Connected => "Connected",
        OpsConnectionState.Reconnecting => "Reconnecting…",
        _ => "Not connected",
    };

    [RelayCommand]
    private void SelectAuthority(AuthorityChoice? choice)
    {
        // A null choice is ignored, so the current selection stays.
        if (choice is null) return;
        foreach (var c in Authorities)
        {
            // Matching is by reference, so only the exact instance passed in is marked selected.
            c.IsSelected = ReferenceEquals(c, choice);
        }
        SelectedAuthority = choice;
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        // A missing catalog or a missing authority gets the same layout message as a missing
        // layout.
        if (_catalog is null || _layoutId == Guid.Empty || SelectedAuthority is null)
        {
            Status = "Select a layout first — multiplayer sessions operate a specific railroad.";
            return;
        }

        IsBusy = true;
        Status = "Creating the operations session…";
        try
        {
            // If no era is selected, null is passed as the era.
            var result = await _catalog.CreateAsync(_layoutId, SessionName, SelectedEra?.Era);
            if (!result.Success)
            {
                Status = result.Error ?? "Couldn't create the session.";
                return;
            }
            // The new session is joined with the selected authority, just as a join from the list
            // would be.
            await JoinAndConnectAsync(result.SessionId);
        }
        finally
        {
            // IsBusy is reset even when a catalog call throws, and the exception still propagates
            // to the caller.
            IsBusy = false;
        }
    }

    private async Task LoadJoinableAsync()
    {
        if (_catalog is null)
        {
            return;
        }

        // An exception here surfaces through Ready or the Refresh command.
        var sessions = await _catalog.ListActiveAsync();
        // The list is cleared first, so each load replaces the list instead of appending to it.
        JoinableSessions.Clear();
        foreach (var session in sessions)
        {
            JoinableSessions.Add(session);
        }
        OnPropertyChanged(nameof(HasJoinableSessions));
    }

    /// <summary>Refresh: the roster while in a session, otherwise the joinable-session list.</summary>
    [RelayCommand]
    private Task Refresh() => IsInSession ? LoadRosterAsync() : LoadJoinableAsync();

    [RelayCommand]
    private async Task JoinFromList(OpsSessionSummary? session)
    {
        // Unlike JoinExistingAsync, this returns without setting any status message.
        if (_catalog is null || SelectedAuthority is null || session is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            await JoinAndConnectAsync(session.SessionId);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task JoinExistingAsync()
    {
        if (_catalog is null || SelectedAuthority is null)
        {
            Status = "Can't reach the server.";
            return;
        }
        // Whitespace around a pasted id is trimmed, and an all-zero id is rejected even though it
        // parses.
        if (!Guid.TryParse(JoinSessionId?.Trim(), out var sessionId) || sessionId == Guid.Empty)
        {
            Status = "Enter a valid session id to join.";
            return;
        }

        IsBusy = true;
        try
        {
            await JoinAndConnectAsync(sessionId);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task JoinAndConnectAsync(Guid sessionId)
    {
        Status = "Joining the session…";
        // The null-forgiving operators rely on every caller having checked _catalog and
        // SelectedAuthority first.
        var result = await _catalog!.JoinAsync(sessionId, SelectedAuthority!.Authority);
        if (!result.Success)
        {
            Status = result.Error ?? "Couldn't join the session.";
            return;
        }

        // This is set before connecting, so IsInSession and CanLeave turn true as soon as the
        // catalog join succeeds.
        ActiveSessionId = sessionId;
        Status = $"In session {sessionId} as {SelectedAuthority.Name}.";

        if (_realtime is not null)
        {
            // After this, connection state arrives through StateChanged and
            // OnRealtimeStateChanged.
            await _realtime.ConnectAsync(sessionId, SelectedAuthority.Authority);
        }
        else
        {
            // No live wiring — the session is joined through the catalog only.
            ConnectionState = OpsConnectionState.Connected;
        }

        // This must run after ActiveSessionId is set, because LoadRosterAsync returns early on
        // Guid.Empty.
        await LoadRosterAsync();
    }

    private async Task LoadRosterAsync()
    {
        if (_catalog is null || ActiveSessionId == Guid.Empty)
        {
            return;
        }

        var participants = await _catalog.GetParticipantsAsync(ActiveSessionId);
        Roster.Clear();
        foreach (var participant in participants)
        {
            Roster.Add(participant);
        }
        // Roster changes don't notify RosterIsEmpty, so it is raised here.
        OnPropertyChanged(nameof(RosterIsEmpty));
    }

    /// <summary>
    /// Enter Operate headquarters: hand the live session connection over through
    /// <see cref="EnterOperateRequested"/> with the selected authority.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEnterOperate))]
    private void EnterOperate()
    {
        // This repeats the CanEnterOperate checks except IsBusy, because the method can run
        // without going through CanExecute.
        if (_realtime is null || SelectedAuthority is null || !IsInSession)
        {
            return;
        }

        // The flag is set before raising the event, so a handler that disposes this view model at
        // once skips the leave.
        _handedOff = true;
        EnterOperateRequested?.Invoke(this, new OpsEnterOperateArgs(_realtime, SelectedAuthority.Authority));
    }

    [RelayCommand]
    private async Task LeaveAsync()
    {
        IsBusy = true;
        try
        {
            if (_realtime is not null)
            {
                // The live leave is awaited before any local state is cleared.
                await _realtime.LeaveAsync();
            }

            ConnectionState = OpsConnectionState.Disconnected;
            // Clearing the id ends IsInSession, so Refresh goes back to listing joinable sessions.
            ActiveSessionId = Guid.Empty;
            Activity.Clear();
            Roster.Clear();
            Status = "Left the session.";
            // The joinable list reloads while IsBusy is still true, so Leave and Enter Operate
            // stay disabled until it finishes.
            await LoadJoinableAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void OnRealtimeStateChanged(object? sender, OpsConnectionState state)
    {
        // This handler is the only place where live state reaches ConnectionState.
        ConnectionState = state;
    }

    private void OnRealtimeActivity(object? sender, OpsSessionActivity activity)
    {
        Activity.Add(activity);
        // Only these two kind strings trigger a roster reload; every other kind is just added to
        // the feed.
        if (activity.Kind is "ParticipantJoined" or "ParticipantLeft")
        {
            // The reload is not awaited, so the event handler returns before the roster is
            // updated.
            _ = LoadRosterAsync();
        }
    }

    /// <summary>
    /// Detaches from the live connection's events and leaves the session —
    /// the leave is skipped after a handoff, when Dispatch now owns the connection.
    /// </summary>
    public void Dispose()
    {
        // Without a live connection nothing was subscribed, so there is nothing to undo.
        if (_realtime is null)
        {
            return;
        }

        _realtime.StateChanged -= OnRealtimeStateChanged;
        _realtime.ActivityReceived -= OnRealtimeActivity;

        if (!_handedOff)
        {
            // Dispose is synchronous, so the leave starts here and is not awaited.
            _ = _realtime.LeaveAsync();
        }
    }
}
