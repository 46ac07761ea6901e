using NorraTia.Application.DTOs.Simulation;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Resolves the current episode for an Era's daily reconstruction.
/// The episode is deterministic — for a given UTC calendar date the same
/// snapshot pair is served to every player. The 30-row Montana feed and all
/// 25 parameterised Eras therefore share one contract and one code path.
/// </summary>
public interface IEpisodeService
{
    /// <summary>
    /// Returns the active episode for today (UTC). On system clock failure or
    /// any other resolution problem, falls back through the proven (N-1, N)
    /// pair, then to a neutral empty episode envelope.
    /// </summary>
    Task<EpisodeDetail> GetTodaysEpisodeAsync(string eraCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a specific episode by its 0-based number.
    /// </summary>
    Task<EpisodeDetail> GetEpisodeByNumberAsync(string eraCode, int episodeNumber, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns every active Era. Used by the Grand Central Station hub
    /// and the Choose Your Edition selector.
    /// </summary>
    Task<IReadOnlyList<EraSummary>> GetActiveErasAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Advances daily episodes for all active Eras. Invoked by the host
    /// Background Service on a daily basis. Per-Era exception isolation
    /// is required — one Era failing must not block the others.
    /// </summary>
    Task<IReadOnlyList<EpisodeDetail>> AdvanceDailyEpisodesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the current fiction-day shift number (1, 2, or 3; 0 if no
    /// shift is active). Drives the workspace ActiveShiftIndicator
    /// and the OperationsClock per-board display.
    /// </summary>
    int GetCurrentShiftNumber();

    /// <summary>
    /// Returns the current game-time as a TimeSpan within the 24-hour day.
    /// Convenience for ticker bindings.
    /// </summary>
    TimeSpan GetCurrentGameTime();
}
