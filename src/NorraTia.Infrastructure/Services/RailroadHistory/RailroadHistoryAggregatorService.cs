/*
 * Queries every enabled railroad-history source for one month-day and merges their events into one
 * aggregated result, or queries a single source by id. The constructor keeps only sources enabled
 * at that moment, and both fetch methods use that filtered list. In the aggregate fetch, sources
 * run concurrently and each source's failure is contained. The merged results are then folded in
 * source order, recording per-source counts and errors and dropping duplicate events.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.RailroadHistory;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.RailroadHistory;

public class RailroadHistoryAggregatorService : IRailroadHistoryAggregatorService
{
    /// <summary>
    /// Holds only sources whose IsEnabled was true when the service was built, so a source enabled
    /// afterwards is never queried.
    /// </summary>
    private readonly IReadOnlyList<IRailroadHistorySourceService> _sources;
    private readonly ILogger<RailroadHistoryAggregatorService> _logger;

    public IReadOnlyList<IRailroadHistorySourceService> Sources => _sources;

    public RailroadHistoryAggregatorService(
        IEnumerable<IRailroadHistorySourceService> sources,
        ILogger<RailroadHistoryAggregatorService> logger)
    {
        _sources = sources.Where(s => s.IsEnabled).ToList();
        _logger = logger;
        
        _logger.LogInformation(
            "RailroadHistoryAggregatorService initialized with {Count} enabled sources: {Sources}",
            _sources.Count, string.Join(", ", _sources.Select(s => s.SourceName)));
    }

    public async Task<AggregatedEventsResult> FetchEventsFromAllSourcesAsync(
        string monthDay, CancellationToken cancellationToken = default)
    {
        var result = new AggregatedEventsResult();

        _logger.LogInformation(
            "Fetching railroad history events for {MonthDay} from {Count} sources",
            monthDay, _sources.Count);

        // Fetch from all sources in parallel
        var tasks = _sources.Select(async source =>
        {
            // Catching here lets Task.WhenAll complete even when a source throws; that source
            // contributes an empty list plus its message instead of losing every other source's
            // events.
            try
            {
                var events = await source.FetchEventsForDateAsync(monthDay, cancellationToken);
                return (source.SourceId, Events: events, Error: null);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error fetching from source {SourceId}", source.SourceId);
                return (source.SourceId, Events: new List<HistoricalEventImportItem>(), Error: ex.Message);
            }
        });

        // Task.WhenAll returns results in the same order as _sources, so the duplicate check below
        // keeps the version from the earliest source in that list.
        var results = await Task.WhenAll(tasks);

        foreach (var (sourceId, events, error) in results)
        {
            // Counts the raw events a source returned before duplicates are dropped, so these
            // counts can add up to more than result.Events holds.
            result.EventsBySource[sourceId] = events.Count;
            
            if (error != null)
            {
                result.SourceErrors[sourceId] = error;
            }
            
            // If one source returns "Golden Spike" 1869 and a later one returns "golden spike"
            // 1869, only the first is kept; the same title with year 1870 is kept as a separate
            // event.
            foreach (var evt in events)
            {
                // Skip the event if one with the same title and year already exists
                if (!result.Events.Any(e => 
                    e.Title.Equals(evt.Title, StringComparison.OrdinalIgnoreCase) &&
                    e.EventYear == evt.EventYear))
                {
                    result.Events.Add(evt);
                }
            }
        }

        // Sources that threw are counted as failures, so three sources with one error log 2/3.
        _logger.LogInformation(
            "Aggregated {TotalEvents} unique events for {MonthDay} from {SuccessCount}/{TotalCount} sources",
            result.TotalEvents, monthDay,
            _sources.Count - result.SourceErrors.Count, _sources.Count);

        return result;
    }

    public async Task<List<HistoricalEventImportItem>> FetchEventsFromSourceAsync(
        string sourceId, string monthDay, CancellationToken cancellationToken = default)
    {
        var source = _sources.FirstOrDefault(s => s.SourceId.Equals(sourceId, StringComparison.OrdinalIgnoreCase));
        
        // The id match is case-insensitive and covers enabled sources only; an unknown or disabled
        // id yields an empty list rather than an exception.
        if (source == null)
        {
            _logger.LogWarning("Source not found: {SourceId}", sourceId);
            return new List<HistoricalEventImportItem>();
        }

        // Unlike the aggregate fetch, an exception from the source is not caught here and reaches
        // the caller.
        return await source.FetchEventsForDateAsync(monthDay, cancellationToken);
    }
}
