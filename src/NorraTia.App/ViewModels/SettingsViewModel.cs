using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using NorraTia.Domain.Enums;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Settings. The Display tab (phosphor colour → retro mode, uppercase, CRT busy cue) is
/// wired to <see cref="IUserPreferencesCatalog"/> with EFFECTIVE-on-change live preview (the theme
/// provider applies each property change to the running app). The other tabs are presentational and
/// mirror V2 Phosphor. Corridor: RUST-BACKED.<br/>
/// WIRING:
///   consumes → <see cref="IUserPreferencesCatalog"/> (interface get/save); <see cref="IInterfaceThemeProvider"/>
///              applies <see cref="InterfacePreferences"/> to the running app.
///   Corridor: RUST-BACKED (rust_command_spine `preferences`).<br/>
/// ERRORS: load failure keeps the current theme; save failure leaves the edit pending + visible.<br/>
/// EMPTY: n/a (always shows the catalogue). FREE TIER: free.<br/>
/// DEPENDENCY: terminal mode. SKETCH: V2 §670–709.
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    private readonly IUserPreferencesCatalog? _preferences;
    private readonly IInterfaceThemeProvider? _theme;
    /// <summary>
    /// Set while a load assigns the four Display properties one by one, so the theme gets a single
    /// Apply with the loaded set and never a half-loaded mix.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Parameterless path has no catalogue or theme, so the status reports defaults and edits
    /// neither preview nor save.
    /// </summary>
    public SettingsViewModel() : this(null) { }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTerminalMode))]
    private InterfaceStyle _selectedStyle;
    [ObservableProperty] private TerminalPhosphorColor _selectedPhosphor;
    [ObservableProperty] private bool _crtEffects;
    [ObservableProperty] private bool _uppercaseMode;
    [ObservableProperty] private double _masterVolume = 80;
    [ObservableProperty] private bool _highContrast;
    [ObservableProperty] private string _selectedLanguage;
    [ObservableProperty] private string _selectedStartup;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _status = "Loading preferences…";

    public SettingsViewModel(IUserPreferencesCatalog? preferences, IInterfaceThemeProvider? theme = null)
    {
        _preferences = preferences;
        _theme = theme;
        Languages = new[] { "English", "Deutsch", "Français", "Español", "Italiano", "Nederlands", "Polski", "Čeština", "日本語", "中文" };
        StartupActions = new[] { "Main Menu", "Resume last session", "Layout Editor" };
        _selectedLanguage = Languages[0];
        _selectedStartup = StartupActions[0];
        // Backing fields are set directly so the change hooks stay silent and nothing reaches the
        // theme before the load has run.
        _selectedStyle = InterfaceStyle.Modern;
        _selectedPhosphor = TerminalPhosphorColor.Green;
        _uppercaseMode = true; // uppercase-first until proven otherwise
        Ready = LoadAsync();
    }

    /// <summary>Completes once the persisted display preferences are applied (tests await this).</summary>
    public Task Ready { get; }

    public IReadOnlyList<InterfaceStyle> InterfaceStyles { get; } = Enum.GetValues<InterfaceStyle>();
    public IReadOnlyList<TerminalPhosphorColor> PhosphorColors { get; } = Enum.GetValues<TerminalPhosphorColor>();
    public IReadOnlyList<string> Languages { get; }
    public IReadOnlyList<string> StartupActions { get; }

    /// <summary>Retro/terminal theme is active — gates the CRT-overlay toggle's enabled state (mirrors
    /// V2 <c>Retro theme only</c> gating).</summary>
    public bool IsTerminalMode => SelectedStyle == InterfaceStyle.Terminal;

    private async Task LoadAsync()
    {
        // Without a catalogue the defaults are not applied either; the running theme stays as it
        // was.
        if (_preferences is null) { Status = "Preferences unavailable — showing defaults."; return; }
        _loading = true;
        try
        {
            var p = await _preferences.GetInterfaceAsync();
            SelectedStyle = p.InterfaceStyle;
            SelectedPhosphor = p.PhosphorColor;
            CrtEffects = p.CrtEffects;
            UppercaseMode = p.UppercaseMode;
        }
        finally { _loading = false; }
        // Runs after the flag clears so the loaded values go out in one call. If the get throws,
        // the flag still clears, but nothing is applied and Ready completes faulted.
        ApplyLive();
        Status = "Preferences loaded.";
    }

    /// <summary>EFFECTIVE-ON-CHANGE: every Display edit previews immediately (both style and phosphor).</summary>
    partial void OnSelectedStyleChanged(InterfaceStyle value) => ApplyLive();
    partial void OnSelectedPhosphorChanged(TerminalPhosphorColor value) => ApplyLive();
    partial void OnCrtEffectsChanged(bool value) => ApplyLive();
    partial void OnUppercaseModeChanged(bool value) => ApplyLive();

    private void ApplyLive()
    {
        if (_loading) return;
        _theme?.Apply(new InterfacePreferences(SelectedStyle, SelectedPhosphor, CrtEffects, UppercaseMode));
    }

    [RelayCommand]
    private async Task Save()
    {
        // Live preview has already been applied at this point; only persistence is skipped.
        if (_preferences is null) { Status = "Can't save preferences offline."; return; }
        IsBusy = true;
        try
        {
            var ok = await _preferences.SaveInterfaceAsync(
                new InterfacePreferences(SelectedStyle, SelectedPhosphor, CrtEffects, UppercaseMode));
            // On false the edited values stay on screen, unreverted, so the user can retry.
            Status = ok ? "Display preferences saved." : "Couldn't save — reconnect and try again.";
        }
        finally { IsBusy = false; }
    }
}
