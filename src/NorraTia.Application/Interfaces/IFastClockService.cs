using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Simulation clock that compresses real time into game time.
/// When enabled, provides accelerated time for faster timetable progression.
/// </summary>
public interface IFastClockService
{
    /// <summary>Start the fast clock for the given layout session</summary>
    Task StartClockAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>Pause the clock (preserves current game time)</summary>
    Task PauseClockAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary>Reset the clock to a specific time or midnight</summary>
    Task ResetClockAsync(Guid layoutId, DateTime? startTime = null, CancellationToken cancellationToken = default);

    /// <summary>Change the compression ratio (e.g., from 1x to 4x)</summary>
    Task SetCompressionRatioAsync(Guid layoutId, TimeCompressionRatio ratio, CancellationToken cancellationToken = default);

    /// <summary>Get the current accelerated game time for a layout session</summary>
    DateTime GetCurrentTime(Guid layoutId);

    /// <summary>Get the current compression ratio</summary>
    TimeCompressionRatio GetCompressionRatio(Guid layoutId);

    /// <summary>Check whether the clock is currently running</summary>
    bool IsRunning(Guid layoutId);

    /// <summary>Advance the game clock by the given real-time interval.
    /// Called by the host system's simulation tick (e.g., from render loop).
    /// Game time advances by realElapsed * compressionRatio.</summary>
    void Tick(Guid layoutId, TimeSpan realElapsed);

    /// <summary>Get elapsed game time given a real-time interval for train movement calculations</summary>
    TimeSpan GetSimulatedElapsed(Guid layoutId, TimeSpan realElapsed);

    /// <summary>Create a clock state for a layout session</summary>
    void RegisterLayout(Guid layoutId, DateTime? initialTime = null, TimeCompressionRatio ratio = TimeCompressionRatio.RealTime);

    /// <summary>Remove clock state when session ends</summary>
    void UnregisterLayout(Guid layoutId);
}
