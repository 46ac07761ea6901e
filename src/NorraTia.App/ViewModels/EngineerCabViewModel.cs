using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>Backs the Engineer Cab: the throttles the running engine host drives, refreshed while shown.</summary>
public sealed partial class EngineerCabViewModel : PollingViewModelBase
{
    private readonly IHardwareTelemetryService? _telemetry;

    public EngineerCabViewModel(IHardwareTelemetryService? telemetry = null)
    {
        _telemetry = telemetry;
        RefreshNow();
    }

    public ObservableCollection<ThrottleStateView> Throttles { get; } = new();

    public bool HasThrottles => Throttles.Count > 0;

    [ObservableProperty] private bool _isEngineOffline;
    [ObservableProperty] private string _statusText = "Loading cab…";

    protected override async Task RefreshCoreAsync()
    {
        // Cleared first, so old throttles are not shown while loading or while the engine is
        // offline.
        Throttles.Clear();
        HostHealthView? health = _telemetry is null ? null : await _telemetry.GetHealthAsync();
        IsEngineOffline = health is null;
        if (health is not null)
        {
            // Health is non-null only when telemetry exists, which makes the null-forgiving access
            // hold.
            IReadOnlyList<ThrottleStateView> throttles = await _telemetry!.GetThrottlesAsync();
            // Cleared again after the awaits, so two overlapping refreshes fill the list once.
            Throttles.Clear();
            foreach (ThrottleStateView t in throttles) Throttles.Add(t);
        }

        StatusText = _telemetry is null ? "Sidecar not configured."
            : health is null ? "Engine offline — no live cab data."
            : $"{Throttles.Count} throttle(s)";
        // HasThrottles is computed, so its change is raised by hand.
        OnPropertyChanged(nameof(HasThrottles));
    }
}
