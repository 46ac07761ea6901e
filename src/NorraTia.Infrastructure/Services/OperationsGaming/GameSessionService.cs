/*
 * Builds a snapshot of one era's game session from the operations clock and that era's current
 * episode. The game time is the episode's historical date plus the clock's time of day, and it
 * falls back to the current UTC time when either part is unavailable. A failure to load the
 * episode is logged or swallowed and treated as "no episode", so callers get a state or a time
 * rather than an exception. The traffic summary reuses the same game-time calculation and passes
 * the result to the economic engine.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Simulation;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.OperationsGaming;

public class GameSessionService : IGameSessionService
{
    private readonly IEpisodeService _episodeService;
    private readonly IOperationsClockService _clockService;
    private readonly IEconomicEngineService _economicEngine;
    private readonly ILogger<GameSessionService> _logger;

    public GameSessionService(
        IEpisodeService episodeService,
        IOperationsClockService clockService,
        IEconomicEngineService economicEngine,
        ILogger<GameSessionService> logger)
    {
        _episodeService = episodeService;
        _clockService = clockService;
        _economicEngine = economicEngine;
        _logger = logger;
    }

    /// <summary>
    /// The clock is read before the episode, outside the try, so only an episode failure is
    /// absorbed. A failed or null episode yields IsSimulationActive false, and the game time falls
    /// back to UtcNow. The counts are fixed at zero and the health and traffic indices at 1.0.
    /// </summary>
    public async Task<GameSessionState> GetSessionStateAsync(string eraCode, CancellationToken cancellationToken = default)
    {
        var clockState = _clockService.GetClockState();

        EpisodeDetail? episode = null;
        try
        {
            episode = await _episodeService.GetTodaysEpisodeAsync(eraCode);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load episode for era {Era}", eraCode);
        }

        var gameTime = CalculateGameTime(episode, clockState);

        return new GameSessionState
        {
            EraCode = eraCode,
            GameTime = gameTime,
            Episode = episode,
            ClockState = clockState,
            IsSimulationActive = episode != null,
            ActivePlayerCount = 0,
            ActiveNpcCount = 0,
            ActiveTrainCount = 0,
            EconomicHealthIndex = 1.0m,
            TrafficMultiplier = 1.0m,
        };
    }

    public DateTime GetGameTime(string eraCode)
    {
        var clockState = _clockService.GetClockState();
        try
        {
            // This waits synchronously on the async episode load. Any exception from the load or
            // the calculation returns the current UTC time, so this method never reports an
            // episode failure.
            var episode = _episodeService.GetTodaysEpisodeAsync(eraCode).GetAwaiter().GetResult();
            return CalculateGameTime(episode, clockState);
        }
        catch
        {
            return DateTime.UtcNow;
        }
    }

    public async Task<DailyTrafficSummary?> GetTrafficSummaryAsync(string eraCode, CancellationToken cancellationToken = default)
    {
        try
        {
            var episode = await _episodeService.GetTodaysEpisodeAsync(eraCode);
            // With no episode there is no historical date to anchor the day, so no summary is
            // computed.
            if (episode == null)
                return null;

            var clockState = _clockService.GetClockState();
            var gameTime = CalculateGameTime(episode, clockState);

            // The traffic multiplier passed to the engine is fixed at 1.0. Any exception from the
            // engine is logged and turned into a null result, the same as a missing episode.
            return await _economicEngine.CalculateDailyTrafficAsync(gameTime, eraCode, 1.0m, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get traffic summary for era {Era}", eraCode);
            return null;
        }
    }

    /// <summary>
    /// Both inputs must be non-null, otherwise the result is UtcNow. For example, a HistoricalDate
    /// at midnight plus a GameTimeOfDay of 08:30 gives 08:30 on that historical date.
    /// </summary>
    private static DateTime CalculateGameTime(EpisodeDetail? episode, OperationsClockState? clockState)
    {
        if (episode != null && clockState != null)
        {
            return episode.HistoricalDate.Add(clockState.GameTimeOfDay);
        }
        return DateTime.UtcNow;
    }
}
