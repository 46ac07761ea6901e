using NorraTia.Application.Commands.RailroadHistory;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Aggregator service that coordinates fetching historical event data from multiple sources.
/// </summary>
public interface IRailroadHistoryAggregatorService
{
    /// <summary>
    /// Gets all available historical event sources.
    /// </summary>
    IReadOnlyList<IRailroadHistorySourceService> Sources { get; }

    /// <summary>
    /// Fetches events from all sources for a specific date.
    /// Resolves duplicates and returns a unified result.
    /// </summary>
    Task<AggregatedEventsResult> FetchEventsFromAllSourcesAsync(string monthDay,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches events from a specific source for a date.
    /// </summary>
    Task<List<HistoricalEventImportItem>> FetchEventsFromSourceAsync(string sourceId, string monthDay,
        CancellationToken cancellationToken = default);
}
