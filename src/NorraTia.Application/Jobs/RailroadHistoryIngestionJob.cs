using System.Diagnostics;
using System.Diagnostics.Metrics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.RailroadHistory;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Nightly job that ingests railroad historical events from all configured sources.
///
/// Strategy:
/// - Always process today + next 2 days (rolling look-ahead so dates never expire)
/// - Each night, detect gaps in the past 14 days and backfill any missing dates
/// - Over time the DB accumulates history; backfill prevents holes
/// </summary>
public class RailroadHistoryIngestionJob : IScheduledJob
{
    private readonly IDispatcher _dispatcher;
    private readonly IRailroadHistoryAggregatorService _aggregatorService;
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RailroadHistoryIngestionJob> _logger;

    private readonly Counter<int> _eventsImported;
    private readonly Counter<int> _eventsDuplicate;
    private readonly Counter<int> _eventsFailed;
    private readonly Counter<int> _datesProcessed;
    private readonly Counter<int> _datesBackfilled;
    private readonly Counter<int> _errors;
    private readonly Histogram<double> _executionDuration;

    /// <summary>Days to always process, starting with today (rolling window).</summary>
    private const int LookAheadDays = 3;

    /// <summary>Days back to check for gaps (backfill window).</summary>
    private const int LookBackDays = 14;

    public string JobName => "railroad-history-ingestion";
    public string CronExpression => "0 2 * * *"; // 2am UTC nightly
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(30);
    public bool IsEnabled => true;
    public string Description => "Nightly ingestion of railroad historical events with gap backfill";

    public RailroadHistoryIngestionJob(
        IDispatcher dispatcher,
        IRailroadHistoryAggregatorService aggregatorService,
        IApplicationDbContext context,
        IMeterFactory meterFactory,
        ILogger<RailroadHistoryIngestionJob> logger)
    {
        _dispatcher = dispatcher;
        _aggregatorService = aggregatorService;
        _context = context;
        _logger = logger;

        // All instruments share the "NorraTia.Jobs" meter, and their names must stay stable for
        // dashboards to keep working.
        var meter = meterFactory.Create("NorraTia.Jobs");
        _eventsImported = meter.CreateCounter<int>("railroad_history.ingestion.imported", "events", "Events imported");
        _eventsDuplicate = meter.CreateCounter<int>("railroad_history.ingestion.duplicates", "events", "Duplicate events skipped");
        _eventsFailed = meter.CreateCounter<int>("railroad_history.ingestion.failed", "events", "Events that failed to import");
        _datesProcessed = meter.CreateCounter<int>("railroad_history.ingestion.dates", "dates", "Dates processed");
        _datesBackfilled = meter.CreateCounter<int>("railroad_history.ingestion.backfilled", "dates", "Gap dates backfilled");
        _errors = meter.CreateCounter<int>("railroad_history.ingestion.errors", "errors", "Ingestion errors");
        _executionDuration = meter.CreateHistogram<double>("railroad_history.ingestion.duration", "ms", "Ingestion duration");
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // A span is started only when there is an ambient activity, using that activity's source.
        // Otherwise activity is null and every use of it below is skipped.
        using var activity = Activity.Current?.Source.StartActivity("RailroadHistoryIngestion", ActivityKind.Internal);
        var sw = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Railroad history ingestion job started");

            var totalImported = 0;
            var totalDuplicates = 0;
            var totalFailed = 0;
            var datesProcessedCount = 0;
            var gapDatesCount = 0;

            // UTC is used so that the dates line up with the UTC cron schedule. The date changes
            // at midnight UTC, not at local midnight.
            var today = DateTime.UtcNow;

            // Build list of dates to process:
            // 1. Today and the following days, LookAheadDays in all (always)
            // 2. Any gaps found in the past LookBackDays (backfill)
            var datesToProcess = await GetDatesToProcessAsync(today, cancellationToken);

            // This split relies on the look-ahead dates being added first, so every entry after
            // the first LookAheadDays is a backfill date.
            _logger.LogInformation(
                "Processing {Count} dates ({LookAhead} look-ahead + {Gaps} gap backfill)",
                datesToProcess.Count,
                Math.Min(LookAheadDays, datesToProcess.Count),
                Math.Max(0, datesToProcess.Count - LookAheadDays));

            foreach (var (monthDay, isBackfill) in datesToProcess)
            {
                if (isBackfill) gapDatesCount++;

                _logger.LogInformation("Processing date: {MonthDay}{Backfill}",
                    monthDay, isBackfill ? " (backfill)" : "");

                try
                {
                    // Fetch from ALL configured sources via the aggregator
                    var aggregatedResult = await _aggregatorService.FetchEventsFromAllSourcesAsync(
                        monthDay, cancellationToken);

                    _logger.LogInformation(
                        "Found {Count} events from sources: {Sources}",
                        aggregatedResult.TotalEvents,
                        string.Join(", ", aggregatedResult.EventsBySource.Select(kvp => $"{kvp.Key}={kvp.Value}")));

                    // This continue also skips the one-second delay and the source-error logging,
                    // and the date is not counted in datesProcessedCount.
                    if (aggregatedResult.Events.Count == 0)
                        continue;

                    // Import via dispatcher (handles deduplication)
                    var importCommand = new ImportHistoricalEventsCommand
                    {
                        Source = "aggregated",
                        Events = aggregatedResult.Events,
                        SkipDuplicates = true,
                        UpdateExisting = false
                    };

                    // With SkipDuplicates = true, re-importing a date that was already ingested
                    // only raises DuplicateCount.
                    var result = await _dispatcher.SendAsync(importCommand, cancellationToken);

                    if (result.Success)
                    {
                        // Counts are totalled only when the import succeeded. When it fails, its
                        // counts are dropped and only a warning is logged.
                        totalImported += result.ImportedCount;
                        totalDuplicates += result.DuplicateCount;
                        totalFailed += result.FailedCount;

                        if (result.ImportedCount > 0)
                        {
                            _logger.LogInformation(
                                "{MonthDay}: Imported={Imported}, Duplicates={Dupes}, Failed={Failed}{Backfill}",
                                monthDay, result.ImportedCount, result.DuplicateCount, result.FailedCount,
                                isBackfill ? " [backfill]" : "");
                        }
                    }
                    else
                    {
                        _logger.LogWarning("Import failed for {MonthDay}: {Error}",
                            monthDay, result.ErrorMessage);
                    }

                    // Log any source-level errors (non-fatal)
                    foreach (var (sourceId, error) in aggregatedResult.SourceErrors)
                    {
                        _logger.LogWarning("Source {SourceId} error: {Error}", sourceId, error);
                    }

                    // This counts any date whose fetch and dispatch did not throw, including dates
                    // where the import returned Success = false.
                    datesProcessedCount++;
                }
                catch (Exception ex)
                {
                    // OperationCanceledException is caught here as well. Cancellation during a
                    // fetch is logged as a date error, and the Task.Delay below then throws it out
                    // of the loop.
                    _logger.LogError(ex, "Error processing date {MonthDay}", monthDay);
                    // Continue with next date — one failure should not stop the job
                }

                // 1-second gap between dates to stay polite to external APIs
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }

            // Record metrics
            _eventsImported.Add(totalImported);
            // Counters are added once per run and only when the run completes normally. A
            // cancelled or failed run records duration only.
            _eventsDuplicate.Add(totalDuplicates);
            _eventsFailed.Add(totalFailed);
            _datesProcessed.Add(datesProcessedCount);
            _datesBackfilled.Add(gapDatesCount);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);

            activity?.SetStatus(ActivityStatusCode.Ok);
            _logger.LogInformation(
                "Railroad history ingestion completed: " +
                "DatesProcessed={Dates}, Backfilled={Backfilled}, Imported={Imported}, " +
                "Duplicates={Duplicates}, Failed={Failed}, Duration={Duration:F2}s",
                datesProcessedCount, gapDatesCount, totalImported, totalDuplicates, totalFailed,
                sw.Elapsed.TotalSeconds);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            _logger.LogWarning("Railroad history ingestion job cancelled");
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only failures outside the per-date loop reach this point, because per-date
            // exceptions are caught inside the loop.
            _errors.Add(1);
            _executionDuration.Record(sw.Elapsed.TotalMilliseconds);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            _logger.LogError(ex, "Fatal error in railroad history ingestion job");
            throw;
        }
    }

    /// <summary>
    /// Builds the list of dates to process: today + look-ahead + any gaps in the
    /// past LookBackDays that have no events yet (backfill).
    /// </summary>
    private async Task<List<(string MonthDay, bool IsBackfill)>> GetDatesToProcessAsync(
        DateTime today, CancellationToken cancellationToken)
    {
        // Order matters: the look-ahead dates come first, then the backfill dates in
        // oldest-to-newest order. The loop and the log split depend on this order.
        var dates = new List<(string MonthDay, bool IsBackfill)>();
        var seen = new HashSet<string>();

        // 1. Look-ahead: today and the following days, LookAheadDays in all
        for (var i = 0; i < LookAheadDays; i++)
        {
            // Only month and day are kept. For example, today 12-31 gives 12-31, 01-01 and 01-02,
            // so the window wraps across the year boundary.
            var md = today.AddDays(i).ToString("MM-dd");
            if (seen.Add(md)) dates.Add((md, false));
        }

        // 2. Gap detection: check the past LookBackDays for months-days that have
        //    no events in the DB yet
        var lookBackMonthDays = Enumerable.Range(-LookBackDays, LookBackDays)
            .Select(offset => today.AddDays(offset).ToString("MM-dd"))
            .Where(md => !seen.Contains(md))
            .ToList();

        // The list is empty only if every look-back date was already taken by the look-ahead,
        // which cannot happen with these constants. The check still avoids a database query with
        // an empty IN list.
        if (lookBackMonthDays.Count > 0)
        {
            // Find which past month-days have events (so we know the gaps)
            var coveredMonthDays = await _context.RailroadHistoricalEvents
                .Where(e => lookBackMonthDays.Contains(e.MonthDay) && e.DeletedAt == null)
                .Select(e => e.MonthDay)
                .Distinct()
                .ToListAsync(cancellationToken);

            var coveredSet = new HashSet<string>(coveredMonthDays);

            foreach (var md in lookBackMonthDays)
            {
                // Keys are "MM-dd" with no year, so an event stored for the same month-day in any
                // year counts as coverage. seen.Add keeps a date from being listed twice.
                if (!coveredSet.Contains(md) && seen.Add(md))
                {
                    dates.Add((md, true)); // gap = backfill
                }
            }

            if (dates.Count(d => d.IsBackfill) > 0)
            {
                _logger.LogWarning(
                    "Gap detection found {Count} dates with no events in the past {Days} days: {Dates}",
                    dates.Count(d => d.IsBackfill),
                    LookBackDays,
                    string.Join(", ", dates.Where(d => d.IsBackfill).Select(d => d.MonthDay)));
            }
        }

        return dates;
    }
}
