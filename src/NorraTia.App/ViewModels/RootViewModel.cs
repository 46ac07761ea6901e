/*
 * Switches the shell between a home menu and the screens its actions open, keeping exactly one
 * screen in Current at a time. Menu clicks arrive through the menu's ActionRequested event in
 * OnMenuAction. There an action either builds a screen from an injected factory, falls back to a
 * PlaceholderViewModel when that factory is absent, or raises a shell event for About, sign-out or
 * exit. Editor-style actions detour through the layout library when no layout is selected: the
 * wanted action is parked in _pendingAfterLayout and carried out once a layout is picked. Most
 * transient screens are held in fields together with their event hooks. Matching Detach/Dispose
 * helpers unhook and drop them before a replacement is built, on BackToMenu and on Dispose.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Top-level view model: shell navigation and the product-mode buttons live
/// in <see cref="MainMenuViewModel"/>, which is the home screen (<see cref="Current"/>
/// at startup). A product-mode action either opens an editor in place of the
/// menu (<see cref="MainViewModel"/>, which owns Layout Editor and Panel
/// Editor) or shows its workflow; <see cref="BackToMenuCommand"/> returns to the menu.
/// </summary>
public sealed partial class RootViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Lives for the whole lifetime of this object. It is subscribed in the constructor and
    /// disposed only in Dispose.
    /// </summary>
    private readonly MainMenuViewModel _menu;
    /// <summary>
    /// A single editor instance is reused for both Layout Editor and Panel Editor; OpenEditor only
    /// switches its Mode.
    /// </summary>
    private readonly MainViewModel _editor;
    /// <summary>
    /// Optional; when null, IsOffline is false and OfflineBadge is null.
    /// </summary>
    private readonly IBriefcaseContext? _briefcase;
    private readonly ICurrentLayoutContext? _layoutContext;
    /// <summary>
    /// Each factory below is optional. A null factory makes the matching action show a
    /// PlaceholderViewModel instead of a real screen.
    /// </summary>
    private readonly Func<LayoutLibraryViewModel>? _libraryFactory;
    private readonly ISessionCatalog? _sessionCatalog;
    private readonly Func<OperateConsoleViewModel>? _consoleFactory;
    private readonly Func<SessionListViewModel>? _sessionListFactory;
    private readonly Func<OpsSessionPanelViewModel>? _opsPanelFactory;
    private readonly Func<OpsReadinessViewModel>? _opsReadinessFactory;
    private readonly Func<HardwareSetupViewModel>? _hardwareSetupFactory;
    private readonly Func<CrewManagementViewModel>? _crewFactory;
    private readonly Func<RosterViewModel>? _rosterFactory;
    private readonly Func<InventoryViewModel>? _inventoryFactory;
    private readonly Func<SettingsViewModel>? _settingsFactory;
    private readonly Func<CtcPanelViewModel>? _ctcPanelFactory;
    private readonly Func<YardmasterViewModel>? _yardmasterFactory;
    private readonly Func<IOpsSessionRealtime, NorraTia.Domain.Enums.RailCommand.AuthorityLevel, OpsOperateConsoleViewModel>? _opsOperateFactory;
    /// <summary>
    /// Each of these is non-null only while its screen is open (or, for the wizard, until it
    /// reports Begin or Cancel), so a helper can unhook it before it is replaced.
    /// </summary>
    private LayoutLibraryViewModel? _library;
    private SessionListViewModel? _sessionList;
    private OperateConsoleViewModel? _console;
    private RoleEraStartViewModel? _startWizard;
    private OpsSessionPanelViewModel? _opsPanel;
    private OpsOperateConsoleViewModel? _opsOperate;
    private OpsReadinessViewModel? _opsReadiness;
    private CtcPanelViewModel? _ctcPanel;
    private YardmasterViewModel? _yardmaster;
    /// <summary>
    /// Remembers which action asked for the library, so OnLibraryLayoutSelected can continue into
    /// it. A null value means the library was opened only to switch layouts.
    /// </summary>
    private MainMenuAction? _pendingAfterLayout;

    /// <summary>Raised when the user confirms sign-out (the shell returns to login).</summary>
    public event EventHandler? SignOutRequested;

    /// <summary>Raised when the user exits the app.</summary>
    public event EventHandler? ExitRequested;

    /// <summary>Raised when the user asks for the About / credits window.</summary>
    public event EventHandler? AboutRequested;

    /// <summary>
    /// With every optional dependency null, Layout and Panel Editor open directly because there is
    /// no library factory to route through. Every other factory-backed action shows a placeholder.
    /// </summary>
    public RootViewModel()
        : this(new MainMenuViewModel(), new MainViewModel(), null, null, null, null,
            null, null, null, null, null, null, null, null, null, null, null, null)
    {
    }

    /// <summary>
    /// The factory parameters are not in the same order as the fields; for example,
    /// opsOperateFactory precedes ctcPanelFactory. Callers should pass them by name.
    /// </summary>
    public RootViewModel(
        MainMenuViewModel menu,
        MainViewModel editor,
        IBriefcaseContext? briefcase = null,
        Func<LayoutLibraryViewModel>? libraryFactory = null,
        ICurrentLayoutContext? layoutContext = null,
        ISessionCatalog? sessionCatalog = null,
        Func<OperateConsoleViewModel>? consoleFactory = null,
        Func<SessionListViewModel>? sessionListFactory = null,
        Func<OpsSessionPanelViewModel>? opsPanelFactory = null,
        Func<OpsReadinessViewModel>? opsReadinessFactory = null,
        Func<HardwareSetupViewModel>? hardwareSetupFactory = null,
        Func<CrewManagementViewModel>? crewFactory = null,
        Func<RosterViewModel>? rosterFactory = null,
        Func<InventoryViewModel>? inventoryFactory = null,
        Func<SettingsViewModel>? settingsFactory = null,
        Func<IOpsSessionRealtime, NorraTia.Domain.Enums.RailCommand.AuthorityLevel, OpsOperateConsoleViewModel>? opsOperateFactory = null,
        Func<CtcPanelViewModel>? ctcPanelFactory = null,
        Func<YardmasterViewModel>? yardmasterFactory = null)
    {
        _menu = menu;
        _editor = editor;
        _briefcase = briefcase;
        _libraryFactory = libraryFactory;
        _layoutContext = layoutContext;
        _sessionCatalog = sessionCatalog;
        _consoleFactory = consoleFactory;
        _sessionListFactory = sessionListFactory;
        _opsPanelFactory = opsPanelFactory;
        _opsReadinessFactory = opsReadinessFactory;
        _hardwareSetupFactory = hardwareSetupFactory;
        _crewFactory = crewFactory;
        _rosterFactory = rosterFactory;
        _inventoryFactory = inventoryFactory;
        _settingsFactory = settingsFactory;
        _ctcPanelFactory = ctcPanelFactory;
        _yardmasterFactory = yardmasterFactory;
        _opsOperateFactory = opsOperateFactory;
        // Writes the backing field rather than Current, so no change notification is raised while
        // the object is still being built.
        _menu.ActionRequested += OnMenuAction;
        _current = menu;
        // The offline properties are only refreshed through this subscription; without a briefcase
        // they never change.
        if (_briefcase is not null)
        {
            _briefcase.Changed += OnBriefcaseChanged;
        }
    }

    /// <summary>
    /// Both properties are computed from the briefcase on each read, so re-raising them makes
    /// bindings pull the new mount state.
    /// </summary>
    private void OnBriefcaseChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsOffline));
        OnPropertyChanged(nameof(OfflineBadge));
    }

    /// <summary>
    /// Unhooks the briefcase, then releases every tracked screen in the same order BackToMenu uses,
    /// and finally disposes the menu and editor, which BackToMenu keeps alive.
    /// </summary>
    public void Dispose()
    {
        if (_briefcase is not null)
        {
            _briefcase.Changed -= OnBriefcaseChanged;
        }

        DetachLibrary();
        DetachSessionList();
        DetachStartWizard();
        DisposeConsole();
        DisposeOpsPanel();
        DisposeOpsOperate();
        DisposeCtcPanel();
        DisposeYardmaster();
        DetachOpsReadiness();
        _menu.Dispose();
        _editor.Dispose();
    }

    /// <summary>True while running off a mounted layout briefcase.</summary>
    public bool IsOffline => _briefcase?.IsMounted == true;

    /// <summary>Badge text for a mounted briefcase, with the days of grace left.</summary>
    public string? OfflineBadge
    {
        get
        {
            var info = _briefcase?.Current;
            // The days are computed against the current UTC time on each read. For example, an
            // unnamed layout with 3 days left gives "OFFLINE — briefcase · 3 day(s) of grace
            // left".
            return info is null ? null : $"OFFLINE — {info.LayoutName ?? "briefcase"} · {info.DaysRemaining(DateTimeOffset.UtcNow)} day(s) of grace left";
        }
    }

    // ── Backend-offline banner ──────────────────────────────────────────────
    // When the boot probe found the sidecar unreachable, say plainly that live
    // surfaces are unavailable. Driven by the one shared boot state answer.

    /// <summary>True when the boot probe found the sidecar unreachable.</summary>
    public bool EngineOffline => !DesktopBootState.Result.SidecarHealthy;

    /// <summary>The banner copy for the shell — serial vs join target.</summary>
    public string EngineOfflineBanner
    {
        get
        {
            // The result is read once so that the mode and the target in the message come from the
            // same answer.
            var result = DesktopBootState.Result;
            return result.JoinMode
                ? $"Couldn't reach the sidecar at {result.ConnectionTarget} — not joined. Live operate surfaces are unavailable until the remote engine is reachable."
                : "Engine offline — live operate surfaces are unavailable until the UE5 engine is reachable.";
        }
    }

    /// <summary>True when an active screen has a back bar (i.e. not the home menu).</summary>
    public bool ShowBackBar => Current is not MainMenuViewModel;

    /// <summary>Title shown in the back-bar for the active screen.</summary>
    public string CurrentTitle => Current switch
    {
        MainViewModel e => e.Mode == EditorMode.PanelEditor ? "Panel Editor" : "Layout Editor",
        LayoutLibraryViewModel => "Layout Library",
        SessionListViewModel => "Resume Session",
        RoleEraStartViewModel => "Start Session",
        OpsSessionPanelViewModel => "Multiplayer Session",
        OpsOperateConsoleViewModel o => o.Title,
        CtcPanelViewModel c => c.Title,
        YardmasterViewModel y => y.Title,
        OpsReadinessViewModel => "Ops Readiness",
        HardwareSetupViewModel => "Hardware Setup",
        CrewManagementViewModel => "Crew Management",
        RosterViewModel => "Fleet Roster",
        InventoryViewModel => "Inventory",
        SettingsViewModel => "Settings",
        OperateConsoleViewModel o => o.Title,
        PlaceholderViewModel p => p.Title,
        _ => string.Empty,
    };

    /// <summary>
    /// The toolkit generates the public Current property from this field. Setting it also raises
    /// ShowBackBar and CurrentTitle, so the back bar and title follow the active screen.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBackBar))]
    [NotifyPropertyChangedFor(nameof(CurrentTitle))]
    private object? _current;

    /// <summary>
    /// Releases every tracked screen while keeping the menu and editor. It clears the pending
    /// action so a later library pick from the menu cannot reopen an editor requested earlier. It
    /// is also the exit path when the ops operate console asks to leave.
    /// </summary>
    [RelayCommand]
    private void BackToMenu()
    {
        DetachLibrary();
        DetachSessionList();
        DetachStartWizard();
        DisposeConsole();
        DisposeOpsPanel();
        DisposeOpsOperate();
        DisposeCtcPanel();
        DisposeYardmaster();
        DetachOpsReadiness();
        _pendingAfterLayout = null;
        Current = _menu;
    }

    /// <summary>
    /// Central dispatcher for menu actions; OnOpsReadinessNavigate also calls it with actions taken
    /// from the readiness screen.
    /// </summary>
    private void OnMenuAction(object? sender, MainMenuAction action)
    {
        switch (action)
        {
            case MainMenuAction.LayoutEditor:
                // Opens directly when a layout is already selected, or when there is no library to
                // choose one from. Otherwise it goes to the library first. Example: with no
                // selection and a library factory, this calls OpenLibrary(LayoutEditor), and
                // picking a layout then opens the Layout Editor.
                if (_layoutContext?.HasSelection == true || _libraryFactory is null)
                {
                    OpenEditor(EditorMode.LayoutEditor);
                }
                else
                {
                    OpenLibrary(MainMenuAction.LayoutEditor);
                }

                break;
            case MainMenuAction.PanelEditor:
                // Same selection rule as above, applied to the Panel Editor.
                if (_layoutContext?.HasSelection == true || _libraryFactory is null)
                {
                    OpenEditor(EditorMode.PanelEditor);
                }
                else
                {
                    OpenLibrary(MainMenuAction.PanelEditor);
                }

                break;
            case MainMenuAction.CtcPanel:
                // Same selection rule, applied to the CTC panel.
                if (_layoutContext?.HasSelection == true || _libraryFactory is null)
                {
                    OpenCtcPanel();
                }
                else
                {
                    OpenLibrary(MainMenuAction.CtcPanel);
                }

                break;
            case MainMenuAction.Yardmaster:
                // Same selection rule, applied to the Yardmaster screen.
                if (_layoutContext?.HasSelection == true || _libraryFactory is null)
                {
                    OpenYardmaster();
                }
                else
                {
                    OpenLibrary(MainMenuAction.Yardmaster);
                }

                break;
            case MainMenuAction.LayoutLibrary:
            case MainMenuAction.SwitchLayout:
                // A null pending action means a layout pick here returns to the menu instead of
                // opening anything.
                OpenLibrary(null);
                break;
            case MainMenuAction.StartSession:
                OpenStartWizard();
                break;
            case MainMenuAction.ResumeSession:
                OpenSessionList();
                break;
            case MainMenuAction.JoinOpsSession:
                OpenOpsPanel();
                break;
            case MainMenuAction.OpsReadiness:
                OpenOpsReadiness();
                break;
            case MainMenuAction.HardwareSetup:
                // These screens are not kept in fields; leaving them only replaces Current.
                Current = _hardwareSetupFactory is not null ? _hardwareSetupFactory() : new PlaceholderViewModel("Hardware Setup");
                break;
            case MainMenuAction.CrewManagement:
                Current = _crewFactory is not null ? _crewFactory() : new PlaceholderViewModel("Crew Management");
                break;
            case MainMenuAction.Roster:
                Current = _rosterFactory is not null ? _rosterFactory() : new PlaceholderViewModel("Fleet Roster");
                break;
            case MainMenuAction.Inventory:
                Current = _inventoryFactory is not null ? _inventoryFactory() : new PlaceholderViewModel("Inventory");
                break;
            case MainMenuAction.Settings:
                Current = _settingsFactory is not null ? _settingsFactory() : new PlaceholderViewModel("Settings");
                break;
            case MainMenuAction.About:
                AboutRequested?.Invoke(this, EventArgs.Empty);
                break;
            case MainMenuAction.SignOut:
                SignOutRequested?.Invoke(this, EventArgs.Empty);
                break;
            case MainMenuAction.Exit:
                ExitRequested?.Invoke(this, EventArgs.Empty);
                break;
            // Any action without its own case shows a placeholder titled by LabelFor.
            default:
                Current = new PlaceholderViewModel(LabelFor(action));
                break;
        }
    }

    private void OpenStartWizard()
    {
        // Gated on the console factory because the wizard ends in OpenConsole, which calls that
        // factory unconditionally.
        if (_consoleFactory is null)
        {
            Current = new PlaceholderViewModel("Start Session");
            return;
        }

        // Unhooks any earlier wizard so its Begin or Cancel cannot fire into this view model
        // again.
        DetachStartWizard();
        // The layout name is null when there is no layout context or no current layout.
        _startWizard = new RoleEraStartViewModel(_layoutContext?.Current?.LayoutName);
        _startWizard.Begin += OnStartWizardBegin;
        _startWizard.Cancelled += OnStartWizardCancelled;
        Current = _startWizard;
    }

    private void OnStartWizardBegin(object? sender, SessionStartOptions options)
    {
        // The wizard is unhooked before the start begins. The returned task is discarded, and
        // StartSessionAsync swallows catalog failures itself.
        DetachStartWizard();
        _ = StartSessionAsync(options);
    }

    private void OnStartWizardCancelled(object? sender, EventArgs e)
    {
        DetachStartWizard();
        Current = _menu;
    }

    /// <summary>
    /// Kick off a save-backed session, then open the console either way:
    /// if the start fails the console still opens against whatever the
    /// realtime client can see.
    /// </summary>
    private async Task StartSessionAsync(SessionStartOptions options)
    {
        // The catalog is called only when both it and a selected layout exist; otherwise the
        // console opens without starting a session.
        if (_sessionCatalog is not null && _layoutContext?.Current is { } layout)
        {
            try
            {
                await _sessionCatalog.StartSessionAsync(layout.LayoutId, layout.LayoutName, options);
            }
            catch
            {
                // sidecar down etc. — the console still opens, just empty
            }
        }

        OpenConsole(options);
    }

    private void OpenSessionList()
    {
        // Without a session-list factory the action ends at a placeholder.
        if (_sessionListFactory is null)
        {
            Current = new PlaceholderViewModel("Resume Session");
            return;
        }

        // Drops any earlier list's subscription before building a fresh list.
        DetachSessionList();
        _sessionList = _sessionListFactory();
        _sessionList.SessionResumed += OnSessionResumed;
        Current = _sessionList;
    }

    private void OnSessionResumed(object? sender, SessionStartOptions? options)
    {
        // The list is unhooked first so a second resume from the same list is ignored.
        DetachSessionList();
        // The console opens with the resumed session's role and era; a session started without
        // them leaves ApplyStart nothing to show.
        OpenConsole(options);
    }

    private void OpenOpsPanel()
    {
        if (_opsPanelFactory is null)
        {
            Current = new PlaceholderViewModel("Multiplayer Session");
            return;
        }

        // Disposing any earlier panel also unhooks its EnterOperateRequested, so only the new
        // panel can switch into operate mode.
        DisposeOpsPanel();
        _opsPanel = _opsPanelFactory();
        _opsPanel.EnterOperateRequested += OnEnterOperate;
        Current = _opsPanel;
    }

    private void OnEnterOperate(object? sender, OpsEnterOperateArgs e)
    {
        // Without an operate factory the request is ignored and the panel stays on screen.
        if (_opsOperateFactory is null)
        {
            return;
        }

        // The panel is disposed before the operate console is created, and any earlier operate
        // console is released, so at most one ops screen is held.
        DisposeOpsPanel();
        DisposeOpsOperate();
        _opsOperate = _opsOperateFactory(e.Realtime, e.Authority);
        _opsOperate.LeaveRequested += OnOpsOperateLeft;
        Current = _opsOperate;
    }

    private void OnOpsOperateLeft(object? sender, EventArgs e)
    {
        // Leaving the console returns to the shell.
        BackToMenu();
    }

    /// <summary>
    /// Unlike the other openers, this detaches any previous instance before the factory check.
    /// </summary>
    private void OpenOpsReadiness()
    {
        DetachOpsReadiness();
        if (_opsReadinessFactory is null)
        {
            Current = new PlaceholderViewModel("Ops Readiness");
            return;
        }

        // Its NavigateRequested forwards menu actions, letting the readiness screen send the user
        // straight to the screen that needs attention.
        _opsReadiness = _opsReadinessFactory();
        _opsReadiness.NavigateRequested += OnOpsReadinessNavigate;
        Current = _opsReadiness;
    }

    private void OnOpsReadinessNavigate(object? sender, MainMenuAction action)
    {
        // Unhooked before re-dispatching, so the action runs once and the readiness screen is no
        // longer tracked.
        DetachOpsReadiness();
        OnMenuAction(this, action);
    }

    private void DetachOpsReadiness()
    {
        if (_opsReadiness is not null)
        {
            _opsReadiness.NavigateRequested -= OnOpsReadinessNavigate;
            _opsReadiness = null;
        }
    }

    /// <summary>
    /// Replaces any running console. ApplyStart runs before Current changes, so the console holds
    /// its start options before it is shown.
    /// </summary>
    private void OpenConsole(SessionStartOptions? options)
    {
        DisposeConsole();
        // The null-forgiving call relies on the caller. The wizard path reaches here only after
        // OpenStartWizard confirmed the factory exists.
        _console = _consoleFactory!();
        _console.ApplyStart(options);
        Current = _console;
    }

    private void OpenLibrary(MainMenuAction? pendingAfterSelect)
    {
        // Stored before the factory check. With no library, the pending action stays set until
        // BackToMenu clears it.
        _pendingAfterLayout = pendingAfterSelect;
        if (_libraryFactory is null)
        {
            Current = new PlaceholderViewModel("Layout Library");
            return;
        }

        DetachLibrary();
        _library = _libraryFactory();
        _library.LayoutSelected += OnLibraryLayoutSelected;
        Current = _library;
    }

    private void OpenEditor(EditorMode mode)
    {
        // The mode is set before Current changes, so the CurrentTitle notification raised by the
        // setter already sees the new mode.
        _editor.Mode = mode;
        Current = _editor;
    }

    private void OpenCtcPanel()
    {
        if (_ctcPanelFactory is null)
        {
            Current = new PlaceholderViewModel("CTC Dispatcher");
            return;
        }

        // Releases any earlier CTC panel before creating its replacement.
        DisposeCtcPanel();
        _ctcPanel = _ctcPanelFactory();
        Current = _ctcPanel;
    }

    private void OpenYardmaster()
    {
        if (_yardmasterFactory is null)
        {
            Current = new PlaceholderViewModel("Yardmaster");
            return;
        }

        // Releases any earlier Yardmaster screen before creating its replacement.
        DisposeYardmaster();
        _yardmaster = _yardmasterFactory();
        Current = _yardmaster;
    }

    private void OnLibraryLayoutSelected(object? sender, EventArgs e)
    {
        // The pending action is read and cleared before anything is opened, so it applies to
        // exactly one selection.
        var pending = _pendingAfterLayout;
        _pendingAfterLayout = null;
        DetachLibrary();
        switch (pending)
        {
            case MainMenuAction.LayoutEditor:
                OpenEditor(EditorMode.LayoutEditor);
                break;
            case MainMenuAction.PanelEditor:
                OpenEditor(EditorMode.PanelEditor);
                break;
            case MainMenuAction.CtcPanel:
                OpenCtcPanel();
                break;
            case MainMenuAction.Yardmaster:
                OpenYardmaster();
                break;
            // Covers a null pending action, which comes from LayoutLibrary and SwitchLayout.
            default:
                Current = _menu; // they were just switching the selected layout
                break;
        }
    }

    /// <summary>
    /// Only unhooks and forgets the library; no Dispose is called on it here.
    /// </summary>
    private void DetachLibrary()
    {
        if (_library is not null)
        {
            _library.LayoutSelected -= OnLibraryLayoutSelected;
            _library = null;
        }
    }

    /// <summary>
    /// Only unhooks and forgets the session list.
    /// </summary>
    private void DetachSessionList()
    {
        if (_sessionList is not null)
        {
            _sessionList.SessionResumed -= OnSessionResumed;
            _sessionList = null;
        }
    }

    /// <summary>
    /// Unhooks both wizard events and forgets the wizard. It is called before every wizard outcome
    /// is handled, so each wizard reports at most once.
    /// </summary>
    private void DetachStartWizard()
    {
        if (_startWizard is not null)
        {
            _startWizard.Begin -= OnStartWizardBegin;
            _startWizard.Cancelled -= OnStartWizardCancelled;
            _startWizard = null;
        }
    }

    /// <summary>
    /// Safe to call when no console is open; it then only clears the field.
    /// </summary>
    private void DisposeConsole()
    {
        _console?.Dispose();
        _console = null;
    }

    /// <summary>
    /// Unhooks before disposing, mirroring DisposeOpsOperate below.
    /// </summary>
    private void DisposeOpsPanel()
    {
        if (_opsPanel is not null)
        {
            _opsPanel.EnterOperateRequested -= OnEnterOperate;
            _opsPanel.Dispose();
            _opsPanel = null;
        }
    }

    private void DisposeOpsOperate()
    {
        if (_opsOperate is not null)
        {
            // The operate console may stop its own session on dispose; that
            // stop must not be read as a user leaving, so unhook first.
            _opsOperate.LeaveRequested -= OnOpsOperateLeft;
            _opsOperate.Dispose();
            _opsOperate = null;
        }
    }

    /// <summary>
    /// A no-op apart from clearing the field when no panel is open.
    /// </summary>
    private void DisposeCtcPanel()
    {
        _ctcPanel?.Dispose();
        _ctcPanel = null;
    }

    private void DisposeYardmaster()
    {
        _yardmaster?.Dispose();
        _yardmaster = null;
    }

    /// <summary>
    /// Supplies placeholder titles; an action with no entry falls back to its enum name.
    /// </summary>
    private static string LabelFor(MainMenuAction action) => action switch
    {
        MainMenuAction.StartSession => "Start Session",
        MainMenuAction.ResumeSession => "Resume Session",
        MainMenuAction.OpsReadiness => "Ops Readiness",
        MainMenuAction.CrewManagement => "Crew Management",
        MainMenuAction.Roster => "Fleet Roster",
        MainMenuAction.Inventory => "Inventory",
        MainMenuAction.PanelEditor => "Panel Editor",
        MainMenuAction.HardwareSetup => "Hardware Setup",
        MainMenuAction.Settings => "Settings",
        _ => action.ToString(),
    };
}
