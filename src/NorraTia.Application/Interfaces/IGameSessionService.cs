using NorraTia.Application.DTOs.Simulation;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Reports the running Era's game-time, which station flips are
/// available, and the day's traffic summary. Used by the workspace ticker
/// strip and the OperationsClock.
/// </summary>
public interface IGameSessionService
{
    /// <summary>
    /// Returns the full session state for the era: game-time, available station flips and traffic
    /// summary.
    /// </summary>
    Task<GameSessionState> GetSessionStateAsync(string eraCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Authoritative game-time for an Era, computed from today's shift window
    /// plus the elapsed real-time since Shift 1 start. Convenience accessor.
    /// </summary>
    DateTime GetGameTime(string eraCode);

    /// <summary>
    /// Day's traffic summary indexed by EpisodeTimeBand.
    /// </summary>
    Task<DailyTrafficSummary> GetTrafficSummaryAsync(string eraCode, CancellationToken cancellationToken = default);
}
