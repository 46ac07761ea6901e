/*
 * Keeps a shared health snapshot of the sidecar current by polling the telemetry service in a
 * background loop. The constructor starts the loop, which refreshes once immediately and then
 * every two seconds, replacing the snapshot each time; GetCurrent only reads it. A missing reply,
 * or any failure other than shutdown, yields an offline, not-ready snapshot. DisposeAsync cancels
 * the loop and waits for it to finish.
 */
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.Interfaces;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Publishes whether the detached RailCommand sidecar is reachable with a usable DCC host, and
/// whether app hardware commands can acquire a throttle. Refreshed out-of-band from UI commands.
/// </summary>
internal sealed class SidecarHealth : ISidecarHealth, IAsyncDisposable
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(2);

    private readonly IHardwareTelemetryService _telemetry;
    private readonly TimeProvider _clock;
    private readonly PeriodicTimer _timer;
    private readonly CancellationTokenSource _pumpCts = new();
    private readonly Task _pump;

    /// <summary>
    /// Reads Unknown until the first refresh completes; each refresh swaps in a whole new snapshot,
    /// and volatile lets GetCurrent on any thread see the latest one without a lock.
    /// </summary>
    private volatile SidecarHealthSnapshot _current = SidecarHealthSnapshot.Unknown;

    public SidecarHealth(IHardwareTelemetryService telemetry, TimeProvider? clock = null)
    {
        _telemetry = telemetry;
        _clock = clock ?? TimeProvider.System;
        _timer = new PeriodicTimer(RefreshInterval);
        // Polling starts as soon as the object is constructed, on a thread-pool task.
        _pump = Task.Run(PumpAsync);
    }

    public SidecarHealthSnapshot GetCurrent() => _current;

    private async Task PumpAsync()
    {
        // The first sample is taken at once rather than after the first two-second tick.
        await RefreshAsync();
        try
        {
            while (await _timer.WaitForNextTickAsync(_pumpCts.Token))
                await RefreshAsync();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task RefreshAsync()
    {
        try
        {
            var health = await _telemetry.GetHealthAsync(_pumpCts.Token);
            if (health is null)
            {
                _current = new SidecarHealthSnapshot(
                    CommandStationOnline: false,
                    HardwareReady: false,
                    SampledAtUtc: _clock.GetUtcNow());
                return;
            }

            // Online needs both a Connected link and an online command station, so an Unknown link
            // with CommandStationOnline true still reads offline.
            var online = health.LinkState == HardwareLinkState.Connected && health.CommandStationOnline;
            // A default sample time falls back to the local clock.
            _current = new SidecarHealthSnapshot(
                CommandStationOnline: online,
                HardwareReady: health.IsHardwareReady,
                SampledAtUtc: health.SampledAtUtc == default ? _clock.GetUtcNow() : health.SampledAtUtc);
        }
        catch (OperationCanceledException) when (_pumpCts.IsCancellationRequested)
        {
            // Cancellation caused by disposal propagates so the pump stops; any other failure,
            // including an unrelated cancellation, becomes an offline snapshot below.
            throw;
        }
        catch (Exception)
        {
            _current = new SidecarHealthSnapshot(
                CommandStationOnline: false,
                HardwareReady: false,
                SampledAtUtc: _clock.GetUtcNow());
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling and disposing the timer both end the wait loop; the pump is awaited before
        // the token source is disposed, so the pump never uses a disposed source.
        _pumpCts.Cancel();
        _timer.Dispose();
        try
        {
            await _pump;
        }
        catch
        {
        }
        _pumpCts.Dispose();
    }
}
