/*
 * Runs one enrichment pass when configuration allows it. It asks the dispatcher for a limited
 * batch of active historical events, passing a minimum description length. It then sends one
 * enrichment command per event, in sequence, with a pause between them. A per-event failure,
 * whether an unsuccessful result or a non-cancellation exception, is counted and the loop
 * continues. Cancellation of the job's token and errors outside the loop end the run and are
 * rethrown. Counts, summed AI cost and elapsed time go to metric instruments created once in the
 * constructor.
 */
using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.RailroadHistory;
using NorraTia.Application.Common;
using NorraTia.Application.Queries.RailroadHistory;
using NorraTia.Application.Services;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Scheduled job that automatically enriches historical events with expanded narratives using AI.
/// Runs daily to process events that haven't been enriched yet.
/// </summary>
public class RailroadHistoryEnrichmentJob : IScheduledJob
{
    /// <summary>
    /// The dispatcher serves both the event query and every enrichment command; the job has no
    /// other data access.
    /// </summary>
    private readonly IDispatcher _dispatcher;
    private readonly IConfiguration _configuration;
    private readonly ILogger<RailroadHistoryEnrichmentJob> _logger;
    private readonly Counter<int> _eventsEnriched;
    private readonly Counter<int> _eventsFailed;
    /// <summary>
    /// Incremented only by the outer handler, once per aborted run; per-event failures go to
    /// _eventsFailed instead.
    /// </summary>
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;
    /// <summary>
    /// Receives one value per run that reached the loop: the sum of Cost over successful results
    /// only.
    /// </summary>
    private readonly Histogram<decimal> _aiCost;

    public string JobName => "railroad-history-enrichment";
    public string CronExpression => "0 3 * * *"; // Daily at 3 AM
    public TimeSpan? Interval => null;
    /// <summary>
    /// With the default MaxPerRun of 10, the 2-second pauses alone add 20 seconds, leaving the rest
    /// of the 30 minutes for the enrichment calls.
    /// </summary>
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30);
    /// <summary>
    /// Returns true unconditionally; the switch read at run time is the
    /// RailroadHistory:Enrichment:Enabled configuration key.
    /// </summary>
    public bool IsEnabled => true;
    public string Description => "Daily AI enrichment of railroad historical events with expanded narratives";

    public RailroadHistoryEnrichmentJob(
        IDispatcher dispatcher,
        IConfiguration configuration,
        IMeterFactory meterFactory,
        ILogger<RailroadHistoryEnrichmentJob> logger)
    {
        _dispatcher = dispatcher;
        _configuration = configuration;
        _logger = logger;

        // All five instruments share the "NorraTia.Jobs" meter, so that name must match what
        // the metrics pipeline listens to.
        var meter = meterFactory.Create("NorraTia.Jobs");
        _eventsEnriched = meter.CreateCounter<int>(
            "railroad_history.enrichment.enriched", 
            "events", 
            "Events enriched");
        _eventsFailed = meter.CreateCounter<int>(
            "railroad_history.enrichment.failed", 
            "events", 
            "Events that failed enrichment");
        _errors = meter.CreateCounter<int>(
            "railroad_history.enrichment.errors", 
            "errors", 
            "Enrichment errors");
        _executionDuration = meter.CreateHistogram<double>(
            "railroad_history.enrichment.duration", 
            "ms", 
            "Enrichment duration");
        _aiCost = meter.CreateHistogram<decimal>(
            "railroad_history.enrichment.ai_cost", 
            "USD", 
            "AI cost for enrichment");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // The activity is started from the ambient activity's source, so with no current activity
        // it is null and every later SetStatus call is skipped.
        using var activity = Activity.Current?.Source.StartActivity("RailroadHistoryEnrichment");
        var stopwatch = Stopwatch.StartNew();

        try
        {
            // Check if enabled
            var enabled = _configuration.GetValue<bool>("RailroadHistory:Enrichment:Enabled", true);
            // A missing key counts as enabled because the default is true; this early return
            // records no duration.
            if (!enabled)
            {
                _logger.LogInformation("Railroad history AI enrichment is disabled");
                return;
            }

            // Get configuration
            var maxPerRun = _configuration.GetValue<int>("RailroadHistory:Enrichment:MaxPerRun", 10);
            // Defaults when keys are absent: MaxPerRun 10, MinDescriptionLength 200, Strategy
            // "Standard", ResearchEffort "medium". ResearchEffort is passed through to each
            // command unchanged.
            var minDescLength = _configuration.GetValue<int>("RailroadHistory:Enrichment:MinDescriptionLength", 200);
            var strategyStr = _configuration.GetValue<string>("RailroadHistory:Enrichment:Strategy", "Standard");
            var researchEffort = _configuration.GetValue<string>("RailroadHistory:Enrichment:ResearchEffort", "medium");

            // Matching ignores case, so "Hybrid" becomes "hybrid" and selects
            // HybridResearchAndWrite, while null or an unrecognised value such as "premum"
            // silently selects Standard.
            var strategy = strategyStr?.ToLower() switch
            {
                "premium" => EnrichmentStrategy.Premium,
                "hybrid" or "hybridresearchandwrite" => EnrichmentStrategy.HybridResearchAndWrite,
                _ => EnrichmentStrategy.Standard
            };

            _logger.LogInformation(
                "Railroad history enrichment job started: Strategy={Strategy}, MaxPerRun={MaxPerRun}, MinDescLength={MinDescLength}",
                strategy, maxPerRun, minDescLength);

            var enrichedCount = 0;
            var failedCount = 0;
            decimal totalCost = 0;

            // Get events needing enrichment
            var query = new GetEventsNeedingEnrichmentQuery
            {
                MinDescriptionLength = minDescLength,
                Limit = maxPerRun,
                OnlyActive = true
            };

            var queryResult = await _dispatcher.QueryAsync<GetEventsNeedingEnrichmentResult>(query, cancellationToken);

            // A null or empty result ends the run here: duration is recorded, but the counters and
            // cost are not, and the activity status stays unset.
            if (queryResult == null || !queryResult.Events.Any())
            {
                _logger.LogInformation("No events found that need enrichment");
                _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
                return;
            }

            _logger.LogInformation("Found {Count} events to enrich", queryResult.Events.Count);

            // Process each event
            foreach (var eventDto in queryResult.Events)
            {
                try
                {
                    _logger.LogInformation(
                        "Enriching event: {Title} ({MonthDay}/{Year})",
                        eventDto.Title, eventDto.MonthDay, eventDto.EventYear);

                    // Create enrichment command
                    var enrichCommand = new EnrichHistoricalEventCommand
                    {
                        HistoricalEventId = eventDto.Id,
                        OverwriteExisting = false, // Don't overwrite existing enrichments in automated job
                        GenerateWirePost = false, // Don't auto-generate wire posts (requires admin review)
                        Strategy = strategy,
                        ResearchEffort = researchEffort
                    };

                    // Execute enrichment
                    var result = await _dispatcher.SendAsync<EnrichHistoricalEventResult>(enrichCommand, cancellationToken);

                    // Only a successful result adds to the cost total; a failed one is counted and
                    // its ErrorMessage logged.
                    if (result.Success)
                    {
                        enrichedCount++;
                        totalCost += result.Cost;

                        _logger.LogInformation(
                            "Enriched: {Title} - Type={Type}, Priority={Priority}, Cost=${Cost:F4}",
                            eventDto.Title, result.EventType ?? "Unknown", result.SuggestedPriority, result.Cost);
                    }
                    else
                    {
                        failedCount++;
                        _logger.LogWarning(
                            "Failed to enrich {Title}: {Error}",
                            eventDto.Title, result.ErrorMessage);
                    }

                    // Small delay between enrichments to avoid rate limiting
                    await Task.Delay(2000, cancellationToken);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException && cancellationToken.IsCancellationRequested))
                {
                    // The filter lets through only an OperationCanceledException raised while this
                    // job's token is cancelled, including one from Task.Delay, so the outer
                    // handler sees it; any other exception counts as a failure, and the pause is
                    // skipped before the next event.
                    failedCount++;
                    _logger.LogError(ex, "Error enriching event {EventId}", eventDto.Id);
                    // Continue with next event
                }
            }

            // Record metrics
            _eventsEnriched.Add(enrichedCount);
            // These run once per run after the loop, so a cancelled run never records its partial
            // enriched, failed or cost figures.
            _eventsFailed.Add(failedCount);
            _aiCost.Record(totalCost);
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);

            // Ok is set even when every event failed; failures show only in the counter and the
            // log.
            activity?.SetStatus(ActivityStatusCode.Ok);

            _logger.LogInformation(
                "Railroad history enrichment completed: Enriched={Enriched}, Failed={Failed}, TotalCost=${Cost:F4}, Duration={Duration:F2}s",
                enrichedCount, failedCount, totalCost, stopwatch.Elapsed.TotalSeconds);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation records duration and rethrows without touching _errors or the activity
            // status.
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Railroad history enrichment job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Both filters exclude an OperationCanceledException that is not tied to this token,
            // so such an exception propagates with no duration or error recorded.
            _errors.Add(1);
            _executionDuration.Record(stopwatch.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in railroad history enrichment job");
            throw;
        }
    }
}
