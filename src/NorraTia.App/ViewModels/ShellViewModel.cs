using System.Collections.ObjectModel;
using Avalonia.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Navigation;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The app shell — owns nav rail + breadcrumb state, hosts the routed content area.
/// WIRING:
///   consumes → <see cref="INavigationService"/> (history backing Cur.nav / CRUMBS);
///              Destinations = NAV (V2 §601–610).
///   Corridor: UI-INTERNAL (in-process).<br/>
/// EMPTY: empty breadcrumb trail on root; Back disabled when Back() === false
///        (V2 §1294–1295).<br/>
/// FREE TIER: Layout Editor = Pro/Enterprise-only; the only upgrade-prompt spot (V2 §283).
/// </summary>
public sealed partial class ShellViewModel : ViewModelBase
{
    private readonly INavigationService _nav;
    private IActivatableViewModel? _activeSurface;

    public ShellViewModel()
        : this(new NavigationService(t => (ViewModelBase)Activator.CreateInstance(t)!), new MainViewModel())
    {
    }

    /// <param name="hardware">Companion-link source for the chrome indicator;
    /// null when running without an engine link (transport not wired) — indicator stays "—".</param>
    public ShellViewModel(INavigationService nav, MainViewModel home,
                          IHardwareTelemetryService? hardware = null,
                          IThrottleService? throttle = null,
                          INodeCapabilityService? node = null,
                          IPlatformInfo? platform = null)
    {
        _nav = nav;
        // Subscribed before the first NavigateTo, so the home navigation raises Current, refreshes
        // Back and activates the surface.
        _nav.CurrentChanged += OnNavChanged;

        // T4 macOS autoport — Cmd mirrors Ctrl for commands; Cmd+[ is the back gesture on
        // macOS, and the shell reports the native traffic-light chrome via Platform.IsMacOS.
        Platform = platform ?? new PlatformInfo();
        // Reads the supplied platform, not the fallback; with none given, Control and Alt+Left are
        // used.
        var mod = platform?.IsMacOS == true ? KeyModifiers.Meta : KeyModifiers.Control;
        // With no platform supplied this is true; otherwise it is the inverse of IsMobile.
        ShowNavRail = platform?.IsMobile != true; // mobile: the tab bar carries navigation (T5–T10)
        BackShortcut = platform?.IsMacOS == true
            ? new KeyGesture(Key.OemOpenBrackets, KeyModifiers.Meta)
            : new KeyGesture(Key.Left, KeyModifiers.Alt);

        // Order matters: index 0 must be Home, and D1–D9 follow list position. Settings gets no
        // gesture.
        Destinations = new()
        {
            new NavDestination("Home",       home,                              new(Key.D1, mod), IsPrimary: true),
            new NavDestination("Hardware",   new HardwareStatusViewModel(hardware), new(Key.D2, mod), IsPrimary: true),
            new NavDestination("Engineer Cab", new EngineerCabViewModel(hardware), new(Key.D3, mod), IsPrimary: true),
            new NavDestination("Throttles",  new ThrottleAssignmentViewModel(throttle), new(Key.D4, mod), IsPrimary: true),
            new NavDestination("Node",       new NodeCapabilityViewModel(node), new(Key.D5, mod), IsPrimary: true),
            // 7–10 = NOT YET BUILT (V2 §930): honest placeholders — no dead nav targets.
            new NavDestination("Dispatcher", new PlaceholderViewModel("Dispatcher"), new(Key.D6, mod), IsPrimary: false),
            new NavDestination("Roster",     new PlaceholderViewModel("Roster"),     new(Key.D7, mod), IsPrimary: false),
            new NavDestination("Inventory",  new PlaceholderViewModel("Inventory"),  new(Key.D8, mod), IsPrimary: false),
            new NavDestination("Museum",     new PlaceholderViewModel("Museum"),     new(Key.D9, mod), IsPrimary: false),
            new NavDestination("Settings",   new PlaceholderViewModel("Settings"),   null,             IsPrimary: false)
        };
        // Home is built + hosted first (the splash orchestrator owns its lifetime); direct
        // navigation here also fires CurrentChanged → crumbs + surface Activate.
        _selectedDestination = Destinations[0];
        // The selection field was set directly above so its change hook doesn't also navigate;
        // this is the single home entry in history.
        _nav.NavigateTo(home);

        // Chrome health badge = the host's `health` spine method on the same 5s cadence
        // (pairing-backoff-inclusive; loop ends with the shell).
        if (hardware is not null) _ = HealthPollLoopAsync(hardware);
    }

    public ObservableCollection<NavDestination> Destinations { get; }

    /// <summary>Host platform facts — the shell reads IsMacOS for the native-chrome mode.</summary>
    public IPlatformInfo Platform { get; }

    public ViewModelBase Current => _nav.Current;

    public bool ShowNavRail { get; }

    [ObservableProperty]
    private string _healthLabel = "—";

    /// <summary>Back (Back() === false when disabled). Android back button maps here too.</summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back() => _nav.Back();
    /// <summary>
    /// Only re-queried when OnNavChanged calls NotifyCanExecuteChanged.
    /// </summary>
    private bool CanGoBack() => _nav.CanGoBack;

    /// <summary>Rail/crumb navigation by destination title (the footer app menu's "Settings"
    /// entry selects the Settings page; unknown titles are ignored).</summary>
    [RelayCommand]
    private void Navigate(string? title)
    {
        // Exact, case-sensitive match; a null or unknown title finds nothing, and a duplicate
        // title resolves to the first entry.
        var dest = Destinations.FirstOrDefault(d => d.Title == title);
        // Reselecting the current destination is a no-op, since the generated setter skips equal
        // values, so no history entry is added.
        if (dest is not null) SelectedDestination = dest;
    }

    /// <summary>Keyboard back gesture: Cmd+[ on macOS, Alt+Left elsewhere.</summary>
    public KeyGesture BackShortcut { get; }

    [ObservableProperty]
    private NavDestination? _selectedDestination;

    partial void OnSelectedDestinationChanged(NavDestination? value)
    {
        if (value is not null) _nav.NavigateTo(value.Target); // rail/crumb select → NAV target
    }

    private void OnNavChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(Current));
        BackCommand.NotifyCanExecuteChanged();
        UpdateActiveSurface();
    }

    private void UpdateActiveSurface()
    {
        var next = _nav.Current as IActivatableViewModel;
        // Same surface again means no Deactivate/Activate churn; a non-activatable page
        // deactivates the old one and leaves none active.
        if (ReferenceEquals(next, _activeSurface)) return;
        // Old surface is deactivated before the new one activates, so the two are never active
        // together.
        _activeSurface?.Deactivate();
        _activeSurface = next;
        _activeSurface?.Activate();
    }

    /// <summary>5s poll of the host's `health` spine method (the host's documented chrome
    /// cadence): "engine offline" when it never answers — never a blank chrome.
    /// The loop is shell-lifetime (ends with the app).</summary>
    private async Task HealthPollLoopAsync(IHardwareTelemetryService hardware)
    {
        // First poll runs at once; the timer's first tick comes only after five seconds.
        await LoadHealthAsync(hardware);
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
        // Continuations run off the UI thread, hence the dispatcher hop for HealthLabel. A slow
        // call delays the next poll instead of overlapping it, and the timer buffers at most one
        // missed tick.
        while (await timer.WaitForNextTickAsync().ConfigureAwait(false))
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => LoadHealthAsync(hardware));
    }

    private async Task LoadHealthAsync(IHardwareTelemetryService hardware)
    {
        var view = await hardware.GetHealthAsync();
        // No answer reads as offline; Degraded outranks link state, and any link state other than
        // Online or NoHardware also shows offline.
        HealthLabel = view is null ? "Engine offline" : view.IsDegraded ? "Degraded" : view.LinkState switch
        {
            HardwareLinkState.Online => "Online",
            HardwareLinkState.NoHardware => "No hardware",
            _ => "Engine offline"
        };
    }
}
