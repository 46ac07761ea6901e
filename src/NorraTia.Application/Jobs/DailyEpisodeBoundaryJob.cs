using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Daily simulation boundary job that advances all eras to their next episode.
/// Runs at 00:00 UTC each day (daily boundary).
/// 
/// Process:
/// 1. Advances eras to their next episodes
/// 2. Advances in-transit loads
/// 3. Generates economic demand for all eras
/// 4. When the feature flag is enabled, runs the global demand engine for each new episode
/// </summary>
public class DailyEpisodeBoundaryJob : IScheduledJob
{
    private readonly IEpisodeService _episodeService;
    private readonly IOperationsClockService _clockService;
    private readonly ILoadAdvancementService _loadAdvancementService;
    private readonly IEconomicEngine _economicEngine;
    private readonly IDemandEngine _demandEngine;
    private readonly IFeatureFlagService _featureFlags;
    private readonly ILogger<DailyEpisodeBoundaryJob> _logger;

    public DailyEpisodeBoundaryJob(
        IEpisodeService episodeService,
        IOperationsClockService clockService,
        ILoadAdvancementService loadAdvancementService,
        IEconomicEngine economicEngine,
        IDemandEngine demandEngine,
        IFeatureFlagService featureFlags,
        ILogger<DailyEpisodeBoundaryJob> logger)
    {
        _episodeService = episodeService;
        _clockService = clockService;
        _loadAdvancementService = loadAdvancementService;
        _economicEngine = economicEngine;
        _demandEngine = demandEngine;
        _featureFlags = featureFlags;
        _logger = logger;
    }

    /// <summary>
    /// Job name for logging and scheduling.
    /// </summary>
    public string JobName => "daily-episode-boundary";

    /// <summary>
    /// Daily at midnight UTC: 0 0 * * *
    /// </summary>
    public string CronExpression => "0 0 * * *";

    public TimeSpan? Interval => null;

    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(2);

    /// <summary>
    /// Enabled by default.
    /// </summary>
    public bool IsEnabled => true;

    /// <summary>
    /// Description of what this job does.
    /// </summary>
    public string Description => "Advances all active eras to the next episode at 00:00 UTC daily boundary";

    /// <summary>
    /// Execute the daily episode boundary processing.
    /// </summary>
    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Captured once so the start log and the failure log report the same boundary time.
        var utcNow = DateTime.UtcNow;
        _logger.LogInformation(
            "=== DAILY EPISODE BOUNDARY === Processing at {Time} UTC",
            utcNow);

        try
        {
            // Advance each era and process episodes
            var newEpisodes = await _episodeService.AdvanceDailyEpisodesAsync(cancellationToken);

            foreach (var episode in newEpisodes)
            {
                _logger.LogInformation(
                    "Era {EraCode} advanced to Episode {Number}/{CycleYear}: \"{Title}\" ({Date:yyyy-MM-dd}) | Traffic: {Traffic:F0} | GDP: {Gdp:P2} | Landmark: {IsLandmark}",
                    episode.EraCode,
                    episode.EpisodeNumber,
                    episode.CycleYear,
                    episode.Title,
                    episode.HistoricalDate,
                    episode.Economics.TrafficVolumeIndex,
                    episode.Economics.GdpGrowthRate,
                    episode.IsLandmark);

                // The count check adds nothing to the loop, which just does nothing on an empty
                // event list.
                if (episode.Events.Count > 0)
                {
                    foreach (var evt in episode.Events)
                    {
                        _logger.LogInformation(
                            "  Event: [{Type}] {Title} (severity {Severity:F2})",
                            evt.EventType,
                            evt.Title,
                            evt.ImpactSeverity);
                    }
                }
            }

            _logger.LogInformation(
                "Daily boundary complete: {Count} eras advanced to new episodes",
                newEpisodes.Count);

            // ── Load Advancement Phase ──────────────────────────────
            // Advance all in-transit loads along their routes.
            // Runs AFTER episode advancement.
            _logger.LogInformation("--- Load Advancement Phase ---");
            // Runs before demand generation, so loads created today are not advanced on the same
            // boundary.
            var loadResult = await _loadAdvancementService.AdvanceAllLoadsAsync(cancellationToken);

            _logger.LogInformation(
                "Load advancement complete: {Processed} processed, {Advanced} advanced, {Delivered} delivered, {Errors} errors, {Active} active remaining",
                loadResult.LoadsProcessed,
                loadResult.LoadsAdvanced,
                loadResult.LoadsDelivered,
                loadResult.Errors,
                loadResult.ActiveLoadsRemaining);

            // ── Economic Demand Generation Phase ─────────────────────
            // Generate new loads for all eras. Runs AFTER load advancement.
            _logger.LogInformation("--- Economic Demand Generation Phase ---");
            // Runs for all eras whether or not any era advanced in this run.
            var demandResult = await _economicEngine.GenerateDailyDemandForAllErasAsync(cancellationToken);

            _logger.LogInformation(
                "Demand generation complete: {Commodities} commodities, {Loads} loads, {Carloads} carloads, {Tons:F0}T, traffic mult {Mult:F2}, {Errors} errors",
                demandResult.CommoditiesWithDemand,
                demandResult.LoadsGenerated,
                demandResult.TotalCarloads,
                demandResult.TotalTonnage,
                demandResult.TrafficMultiplier,
                demandResult.Errors);

            // ── Global Demand Engine Phase ─────────────────────────
            // Gated by feature flag. When enabled, the Demand Engine
            // advances one day for each new episode.
            if (await _featureFlags.IsEnabledAsync("DemandEngine", cancellationToken))
            {
                _logger.LogInformation("--- Global Demand Engine Phase (#313) ---");
                // Advances one day per new episode, using that episode's historical date and era;
                // when no era advanced, nothing runs even with the flag on.
                foreach (var episode in newEpisodes)
                {
                    var dayResult = await _demandEngine.AdvanceDayAsync(
                        episode.HistoricalDate,
                        episode.EraCode,
                        cancellationToken);

                    _logger.LogInformation(
                        "Demand engine [{Era} {Date:yyyy-MM-dd}]: {Shipments} shipments, {Legs} legs, {PlayerTagged} player-tagged, {Tuples} region/commodity tuples{Guidance}",
                        dayResult.EraCode,
                        dayResult.SimDate,
                        dayResult.ShipmentsCreated,
                        dayResult.LegsCreated,
                        dayResult.PlayerTaggedShipments,
                        dayResult.RegionCommodityTuples,
                        dayResult.Guidance is null ? string.Empty : " | " + dayResult.Guidance);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure stops the remaining phases; phases that already finished are not rolled
            // back here.
            _logger.LogError(ex,
                "CRITICAL: Daily episode boundary processing failed at {Time}",
                utcNow);
            throw;
        }
    }
}
