/*
 * Loads the local node's capability from an optional service and exposes it to a panel as a
 * loading flag, a status line and a calibrated flag. The constructor stores the service and asks
 * for a refresh right away, passing a null poll interval to the base.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Beta/headless node-tier capability panel. Shows the local
/// node&apos;s mesh calibration vs its binding (hard-stop assigned-vs-capable).
/// </summary>
public sealed partial class NodeCapabilityViewModel : PollingViewModelBase
{
    private readonly INodeCapabilityService? _nodes;

    public NodeCapabilityViewModel(INodeCapabilityService? nodes = null)
        : base(pollInterval: null)
    {
        _nodes = nodes;
        RefreshNow();
    }

    [NotifyPropertyChangedFor(nameof(IsCalibrated))]
    [ObservableProperty] private NodeCapabilityView? _capability;
    [NotifyPropertyChangedFor(nameof(IsCalibrated))]
    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private string _statusText = "Loading node capability…";

    /// <summary>
    /// False when Capability is null or not calibrated. Changes to Capability or IsLoading raise
    /// its change notice.
    /// </summary>
    public bool IsCalibrated => Capability?.IsCalibrated == true;

    protected override async Task RefreshCoreAsync()
    {
        IsLoading = true;
        // With no service, Capability becomes null, so the status falls back to the not-calibrated
        // message.
        Capability = _nodes is null ? null : await _nodes.GetLocalNodeCapabilityAsync();
        // A calibrated node with three assigned workloads reads as name · tier · 3 workload(s).
        StatusText = Capability?.IsCalibrated == true
            ? $"{Capability.NodeName} · {Capability.ConfigTier} · {Capability.AssignedWorkloads.Count} workload(s)"
            : "Node not calibrated yet — mesh calibration is published when the node joins a session.";
        IsLoading = false;
    }
}
