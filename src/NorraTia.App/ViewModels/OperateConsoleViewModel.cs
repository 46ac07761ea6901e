using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;
using NorraTia.Domain.Enums;

namespace NorraTia.App.ViewModels;

public sealed record OperateTab(string Label, ViewModelBase Content);

/// <summary>
/// The Operate hub. A header + exactly one active role surface (Throttle / Engineer
/// Cab / Conductor / Node). Every role opens from the same place; role tabs change permissions
/// and defaults, never where the user does their work. Node hosts the capability panel.
/// Hosts live-fleet tabs (Conductor + Trainmaster) with layout context.
/// </summary>
public sealed partial class OperateConsoleViewModel : ViewModelBase, IDisposable
{
    private readonly string? _layoutName;

    [ObservableProperty] private string _title;
    [ObservableProperty] private OperateTab? _selectedTab;

    public OperateConsoleViewModel() : this(null, null, null, null) { }

    public OperateConsoleViewModel(
        IHardwareTelemetryService? hardware,
        IThrottleService? throttle,
        INodeCapabilityService? node,
        ICurrentLayoutContext? layoutContext,
        IConductorCatalog? conductor = null,
        ITrainmasterCatalog? trainmaster = null)
    {
        // Read only once, so the title does not follow later changes to the current layout.
        _layoutName = layoutContext?.Current?.LayoutName;
        _title = ComposeTitle(null);

        Tabs = new List<OperateTab>
        {
            new("Hardware", new HardwareStatusViewModel(hardware)),
            new("Engineer Cab", new EngineerCabViewModel(hardware)),
            new("Throttles", new ThrottleAssignmentViewModel(throttle)),
            new("Node", new NodeCapabilityViewModel(node)),
            new("Conductor", new ConductorViewModel(conductor, layoutContext)),
            new("Trainmaster", new TrainmasterViewModel(trainmaster, layoutContext, "Modern")),
        };
        // Assigns the backing field, which skips OnSelectedTabChanged, so the first tab is
        // activated explicitly on the next line.
        _selectedTab = Tabs[0];
        Activate(Tabs[0].Content);
    }

    public IReadOnlyList<OperateTab> Tabs { get; }

    /// <summary>Show the Operate header&apos;s configuration and focus the launching role&apos;s tab.</summary>
    public void ApplyStart(SessionStartOptions options)
    {
        // A null options leaves both the title and the selected tab as they were.
        if (options is null) return;
        Title = ComposeTitle(options);

        // Each label must match a Tabs entry exactly; if none matches, the loop below leaves the
        // current selection unchanged.
        var label = options.Role switch
        {
            ParticipantRole.Engineer => "Engineer Cab",
            ParticipantRole.TowerOperator => "Conductor",
            ParticipantRole.NodeOperator => "Node",
            ParticipantRole.VisionOperator => "Hardware",
            _ => "Throttles",
        };
        // Going through SelectedTab raises OnSelectedTabChanged, which deactivates the old panel
        // and activates the new one.
        foreach (var tab in Tabs)
        {
            if (tab.Label == label) { SelectedTab = tab; break; }
        }
    }

    private string ComposeTitle(SessionStartOptions? options)
    {
        var layout = string.IsNullOrWhiteSpace(_layoutName) ? "Operating" : $"Operating  •  {_layoutName}";
        // For example, a layout named Yard with no options gives "Operating  •  Yard"; with
        // options it appends the role label and the era.
        return options is null ? layout : $"{layout}  —  {RoleLabel(options.Role)}, {options.Era}";
    }

    private static string RoleLabel(ParticipantRole role) => role switch
    {
        ParticipantRole.Engineer => "Engineer",
        ParticipantRole.NodeOperator => "Tower Operator",
        _ => role.ToString(),
    };

    // Only the active role's panel should run its poll/calibration. Each is also released
    // again in Dispose so nothing outlives the window.
    private static void Activate(ViewModelBase vm)
    {
        // Panels that do not implement IActivatableViewModel are skipped, so they never start or
        // stop anything here.
        if (vm is IActivatableViewModel a) a.Activate();
    }

    private static void Deactivate(ViewModelBase vm)
    {
        if (vm is IActivatableViewModel a) a.Deactivate();
    }

    /// <summary>
    /// Deactivates the outgoing panel before activating the incoming one, so at most one panel
    /// polls at a time.
    /// </summary>
    partial void OnSelectedTabChanged(OperateTab? oldValue, OperateTab? newValue)
    {
        if (oldValue is not null) Deactivate(oldValue.Content);
        if (newValue is not null) Activate(newValue.Content);
    }

    /// <summary>
    /// Deactivates every tab, not just the selected one, so no panel keeps polling after the
    /// console goes away.
    /// </summary>
    public void Dispose()
    {
        foreach (var tab in Tabs) Deactivate(tab.Content);
    }
}
