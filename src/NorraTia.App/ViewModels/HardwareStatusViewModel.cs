using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using System.Collections.ObjectModel;

namespace NorraTia.App.ViewModels;

/// <summary>Backs Hardware Status: sidecar health + engaged wireless throttles, refreshed on
/// entry. Every section degrades under a dead link — the desktop observes the engine's truth; nothing
/// here is hardware actuation (the sidecar owns the bus, §6.2/§12.3).</summary>
public sealed partial class HardwareStatusViewModel : PollingViewModelBase
{
    private readonly IHardwareTelemetryService? _telemetry;
    public ObservableCollection<ThrottleStateView> Throttles { get; } = new();

    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsOffline))] private bool _isLoading = true;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(IsOffline))] private HostHealthView? _health;
    [ObservableProperty] private string _statusText = "Loading hardware status…";

    public HardwareStatusViewModel(IHardwareTelemetryService? telemetry = null) : base()
    {
        _telemetry = telemetry;
        // This is a one-shot snapshot page, not a live monitor — fetch once on entry and leave it.
        RefreshNow();
    }

    /// <summary>
    /// This is true only once loading has finished with no health result. Both IsLoading and Health
    /// notify it.
    /// </summary>
    public bool IsOffline => !IsLoading && Health is null;

    protected override async Task RefreshCoreAsync()
    {
        IsLoading = true;
        // Clearing first means an offline result never shows throttles from an earlier fetch.
        Throttles.Clear();

        // IsLoading is reset on this early return too, or IsOffline would stay false.
        if (_telemetry is null) { Health = null; StatusText = "Sidecar not configured."; IsLoading = false; return; }

        HostHealthView? health = await _telemetry.GetHealthAsync();
        Health = health;

        if (health is null)
        {
            StatusText = "Engine offline — no live hardware link.";
        }
        else
        {
            // Throttles are queried only when health came back, and the Online text below counts
            // them after the fill.
            IReadOnlyList<ThrottleStateView> throttles = await _telemetry.GetThrottlesAsync();
            // Cleared again after the awaits, so two overlapping refreshes fill the list once.
            Throttles.Clear();
            foreach (ThrottleStateView t in throttles) Throttles.Add(t);
            StatusText = health.LinkState switch
            {
                HardwareLinkState.Online => $"Online — {health.CommandStationName ?? "command station"} · "
                    + $"{health.BoundSlotCount}/{health.SlotPoolSize} slots · {Throttles.Count} throttle(s)",
                HardwareLinkState.NoHardware => "Connected — no command station bound (soft mode).",
                _ => "Engine offline.",
            };
        }
        // This is cleared last so IsOffline is evaluated against the final Health.
        IsLoading = false;
    }
}
