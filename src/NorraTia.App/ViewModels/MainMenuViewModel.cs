/*
 * Builds the main menu as three fixed groups of items and keeps each item's enabled state and the
 * header's layout chip in step with an optional current-layout context. The constructor fills the
 * groups, subscribes to the context's Changed event, then calls Refresh once so the first state
 * matches the context, and each later change reruns Refresh. The commands perform no work
 * themselves: they raise ActionRequested with a MainMenuAction for whoever listens. Dispose
 * removes the subscription.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class MainMenuItem : ObservableObject
{
    /// <summary>
    /// IsEnabled is the only mutable, observable state on an item. Refresh rewrites it on every
    /// layout change, and Invoke checks it again, so a disabled item cannot raise its action.
    /// </summary>
    [ObservableProperty]
    private bool _isEnabled = true;

    public MainMenuItem(
        string icon,
        string label,
        string description,
        MainMenuAction action,
        bool isPrimary = false,
        bool requiresLayout = false)
    {
        Icon = icon;
        Label = label;
        Description = description;
        Action = action;
        IsPrimary = isPrimary;
        RequiresLayout = requiresLayout;
    }

    public string Icon { get; }

    public string Label { get; }

    public string Description { get; }

    public MainMenuAction Action { get; }

    public bool IsPrimary { get; }

    /// <summary>
    /// Items with RequiresLayout set stay disabled while the context yields no usable layout name.
    /// </summary>
    public bool RequiresLayout { get; }
}

public sealed partial class MainMenuViewModel : ViewModelBase, IDisposable
{
    private readonly ICurrentLayoutContext? _layoutContext;

    [ObservableProperty]
    private bool _hasLayout;

    // The current-layout chip in the header.
    [ObservableProperty]
    private string _layoutChipText = string.Empty;

    // First-run nudge: shown while no layout is selected.
    [ObservableProperty]
    private bool _showSetupGuidance;

    /// <summary>
    /// Passes a null context, so Refresh finds no layout name: HasLayout stays false, setup
    /// guidance shows, and every requiresLayout item remains disabled.
    /// </summary>
    public MainMenuViewModel()
        : this(null)
    {
    }

    public MainMenuViewModel(ICurrentLayoutContext? layoutContext)
    {
        _layoutContext = layoutContext;

        SessionActions = new List<MainMenuItem>
        {
            new("▶", "Start Session",
                "Choose role and era, then begin operating.",
                MainMenuAction.StartSession,
                isPrimary: true, requiresLayout: true),
            new("↻", "Resume Session",
                "Continue your last session.",
                MainMenuAction.ResumeSession),
            new("⛓", "Multiplayer Session",
                "Create or join a real-time crew operations session.",
                MainMenuAction.JoinOpsSession,
                requiresLayout: true),
            new("🛤", "CTC Dispatcher",
                "Set routes and watch live dispatch state on the schematic.",
                MainMenuAction.CtcPanel,
                requiresLayout: true),
            new("🏗", "Yardmaster",
                "Work the classification yard — occupancy, cuts, inbound / outbound, and the yard map.",
                MainMenuAction.Yardmaster,
                requiresLayout: true),
            new("!", "Ops Readiness",
                "Review session readiness and fix blocking setup.",
                MainMenuAction.OpsReadiness,
                requiresLayout: true)
        };

        Tools = new List<MainMenuItem>
        {
            new("👥", "Crew Management",
                "Assign crews to trains and manage crew changes.",
                MainMenuAction.CrewManagement),
            new("🚂", "Fleet Roster",
                "Browse your locomotives, cars, and consists.",
                MainMenuAction.Roster),
            new("📊", "Inventory",
                "Fleet breakdowns and rollups by type, scale, and decoder.",
                MainMenuAction.Inventory),
            new("🗺", "Layout Editor",
                "Design and edit track plans for your railroad.",
                MainMenuAction.LayoutEditor),
            new("🎛", "Panel Editor",
                "Create and edit CTC dispatcher panels.",
                MainMenuAction.PanelEditor,
                requiresLayout: true),
            new("📚", "Layout Library",
                "Browse layouts, import, or switch to a different railroad.",
                MainMenuAction.LayoutLibrary)
        };

        System = new List<MainMenuItem>
        {
            new("🔧", "Hardware Setup",
                "Configure DCC systems and digital hardware.",
                MainMenuAction.HardwareSetup),
            new("⚙", "Settings",
                "Preferences, display, audio, and network.",
                MainMenuAction.Settings),
            new("ℹ", "About",
                "Version, credits, and system information.",
                MainMenuAction.About)
        };

        // Without a context no handler is attached, so the state set by the first Refresh never
        // changes.
        if (_layoutContext is not null)
        {
            _layoutContext.Changed += OnLayoutChanged;
        }

        // Must run after the three lists are assigned, because Refresh walks Items to set each
        // IsEnabled.
        Refresh();
    }

    public string Title => "NorraTia";

    public string Subtitle => "Model Railroad Operations Platform";

    public string VersionText => "v0.1.0-beta";

    public IReadOnlyList<MainMenuItem> SessionActions { get; }

    public IReadOnlyList<MainMenuItem> Tools { get; }

    public IReadOnlyList<MainMenuItem> System { get; }

    /// <summary>
    /// Items is built fresh on each read, in the order session actions, tools, then system. It is
    /// the path by which Refresh reaches every item.
    /// </summary>
    public IEnumerable<MainMenuItem> Items => SessionActions.Concat(Tools).Concat(System);

    public event EventHandler<MainMenuAction>? ActionRequested;

    private void OnLayoutChanged(object? sender, EventArgs e)
    {
        Refresh();
    }

    private void Refresh()
    {
        // A null context, a null Current, or a blank name all count as no layout. For example, a
        // name of only spaces gives HasLayout false and the chip text "No layout selected — choose
        // one".
        var layoutName = _layoutContext?.Current?.LayoutName;
        HasLayout = !string.IsNullOrWhiteSpace(layoutName);
        LayoutChipText = HasLayout ? $"📍  {layoutName}" : "No layout selected — choose one";
        ShowSetupGuidance = !HasLayout;

        foreach (var item in Items)
        {
            // Items without RequiresLayout are always enabled. With no layout, Start Session is
            // disabled while Resume Session stays enabled.
            item.IsEnabled = !item.RequiresLayout || HasLayout;
        }
    }

    /// <summary>
    /// A null item or a disabled item is ignored without raising anything.
    /// </summary>
    [RelayCommand]
    private void Invoke(MainMenuItem? item)
    {
        if (item is not null && item.IsEnabled)
        {
            ActionRequested?.Invoke(this, item.Action);
        }
    }

    /// <summary>
    /// SwitchLayout, SignOut and Exit raise fixed actions and are not gated on HasLayout.
    /// </summary>
    [RelayCommand]
    private void SwitchLayout() => ActionRequested?.Invoke(this, MainMenuAction.SwitchLayout);

    [RelayCommand]
    private void SignOut() => ActionRequested?.Invoke(this, MainMenuAction.SignOut);

    [RelayCommand]
    private void Exit() => ActionRequested?.Invoke(this, MainMenuAction.Exit);

    /// <summary>
    /// Detaching the handler stops the context from calling Refresh on this instance and from
    /// keeping it reachable through the event.
    /// </summary>
    public void Dispose()
    {
        if (_layoutContext is not null)
        {
            _layoutContext.Changed -= OnLayoutChanged;
        }
    }
}
