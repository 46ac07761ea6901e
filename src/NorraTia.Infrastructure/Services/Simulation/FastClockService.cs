using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// Singleton service that tracks simulated time for running layouts.
/// Thread-safe implementation using ConcurrentDictionary for multi-layout support.
/// </summary>
public class FastClockService : IFastClockService
{
    private readonly ILogger<FastClockService> _logger;
    private readonly ConcurrentDictionary<Guid, FastClockState> _clocks = new();

    /// <summary>
    /// The fields are mutated without locking. The dictionary only guards adding and removing
    /// entries, not updates within a single state.
    /// </summary>
    private class FastClockState
    {
        public Guid LayoutId { get; set; }
        public DateTime CurrentTime { get; set; }
        public TimeCompressionRatio CompressionRatio { get; set; }
        public bool IsRunning { get; set; }
        public DateTime LastTickUtc { get; set; }
    }

    public FastClockService(ILogger<FastClockService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Register a layout with the fast clock service for time simulation tracking.
    /// </summary>
    public void RegisterLayout(
        Guid layoutId,
        DateTime? initialTime = null,
        TimeCompressionRatio ratio = TimeCompressionRatio.RealTime)
    {
        var state = new FastClockState
        {
            LayoutId = layoutId,
            CurrentTime = initialTime ?? DateTime.UtcNow.Date.AddHours(8), // Default to 8 AM today
            CompressionRatio = ratio,
            IsRunning = false,
            LastTickUtc = DateTime.UtcNow
        };

        // Re-registering replaces the whole state, which discards the current time and stops a
        // running clock.
        _clocks.AddOrUpdate(layoutId, state, (_, _) => state);
        _logger.LogInformation(
            "Registered fast clock for layout {LayoutId} at {Time} with ratio {Ratio}:1",
            layoutId, state.CurrentTime, (int)ratio);
    }

    /// <summary>
    /// Unregister a layout from the fast clock service.
    /// </summary>
    public void UnregisterLayout(Guid layoutId)
    {
        // Removing an unknown id does nothing and is not logged.
        if (_clocks.TryRemove(layoutId, out _))
        {
            _logger.LogInformation("Unregistered fast clock for layout {LayoutId}", layoutId);
        }
    }

    /// <summary>
    /// Start time progression for a layout.
    /// </summary>
    public Task StartClockAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        if (_clocks.TryGetValue(layoutId, out var state))
        {
            // Resets LastTickUtc so that the time spent paused is not counted as elapsed time.
            state.IsRunning = true;
            state.LastTickUtc = DateTime.UtcNow;
            _logger.LogDebug("Started fast clock for layout {LayoutId}", layoutId);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Pause time progression for a layout.
    /// </summary>
    public Task PauseClockAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        if (_clocks.TryGetValue(layoutId, out var state))
        {
            state.IsRunning = false;
            _logger.LogDebug("Paused fast clock for layout {LayoutId}", layoutId);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reset clock to specified time or default (8:00 AM today).
    /// </summary>
    public Task ResetClockAsync(Guid layoutId, DateTime? startTime = null, CancellationToken cancellationToken = default)
    {
        if (_clocks.TryGetValue(layoutId, out var state))
        {
            // Resetting leaves IsRunning unchanged, so a running clock keeps advancing from the
            // new time.
            state.CurrentTime = startTime ?? DateTime.UtcNow.Date.AddHours(8);
            state.LastTickUtc = DateTime.UtcNow;
            _logger.LogInformation(
                "Reset fast clock for layout {LayoutId} to {Time}",
                layoutId, state.CurrentTime);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Change the compression ratio for a layout.
    /// </summary>
    public Task SetCompressionRatioAsync(Guid layoutId, TimeCompressionRatio ratio, CancellationToken cancellationToken = default)
    {
        if (_clocks.TryGetValue(layoutId, out var state))
        {
            var oldRatio = state.CompressionRatio;
            state.CompressionRatio = ratio;
            _logger.LogInformation(
                "Changed fast clock ratio for layout {LayoutId} from {OldRatio}:1 to {NewRatio}:1",
                layoutId, (int)oldRatio, (int)ratio);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Get the current simulated time for a layout.
    /// </summary>
    public DateTime GetCurrentTime(Guid layoutId)
    {
        // Unregistered layouts report the real UTC time rather than failing, so a caller cannot
        // tell them apart from registered ones.
        return _clocks.TryGetValue(layoutId, out var state) ? state.CurrentTime : DateTime.UtcNow;
    }

    /// <summary>
    /// Get the current compression ratio for a layout.
    /// </summary>
    public TimeCompressionRatio GetCompressionRatio(Guid layoutId)
    {
        // Unregistered layouts report RealTime, which matches the factor of 1 that
        // GetSimulatedElapsed applies when no state is found.
        return _clocks.TryGetValue(layoutId, out var state) ? state.CompressionRatio : TimeCompressionRatio.RealTime;
    }

    /// <summary>
    /// Check if a layout's clock is currently running.
    /// </summary>
    public bool IsRunning(Guid layoutId)
    {
        return _clocks.TryGetValue(layoutId, out var state) && state.IsRunning;
    }

    /// <summary>
    /// Update clock by advancing simulated time based on elapsed real time.
    /// </summary>
    public void Tick(Guid layoutId, TimeSpan realElapsed)
    {
        // Unknown and paused layouts are ignored, so time only advances between a start and a
        // pause.
        if (!_clocks.TryGetValue(layoutId, out var state) || !state.IsRunning)
            return;

        // Passing the layout id back in means the ratio is read again, so a concurrent ratio
        // change can apply to this tick.
        var simElapsed = GetSimulatedElapsed(layoutId, realElapsed);
        // The caller supplies realElapsed; LastTickUtc is only recorded here and never used to
        // compute the step.
        state.CurrentTime = state.CurrentTime.Add(simElapsed);
        state.LastTickUtc = DateTime.UtcNow;
    }

    /// <summary>
    /// Calculate simulated elapsed time based on real elapsed time and compression ratio.
    /// </summary>
    public TimeSpan GetSimulatedElapsed(Guid layoutId, TimeSpan realElapsed)
    {
        if (!_clocks.TryGetValue(layoutId, out var state))
            return realElapsed;

        var ratio = (int)state.CompressionRatio;
        // Multiplies raw ticks by the ratio, so a 2-second tick at a ratio of 12 adds 24 simulated
        // seconds. No overflow check is made, so very long elapsed spans or large ratios wrap the
        // long.
        return TimeSpan.FromTicks(realElapsed.Ticks * ratio);
    }
}
