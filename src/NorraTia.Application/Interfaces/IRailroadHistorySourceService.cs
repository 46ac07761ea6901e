using NorraTia.Application.Commands.RailroadHistory;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Interface for historical event data sources.
/// Each source (Wikipedia, Britannica, custom) implements this interface
/// to provide consistent access to historical railroad event data.
/// </summary>
public interface IRailroadHistorySourceService
{
    /// <summary>
    /// Unique identifier for this source (e.g., "wikipedia", "britannica", "custom").
    /// </summary>
    string SourceId { get; }

    /// <summary>
    /// Display name for this source.
    /// </summary>
    string SourceName { get; }

    /// <summary>
    /// Whether this source is currently available/configured.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Fetches historical events for a specific date (MM-DD format).
    /// </summary>
    Task<List<HistoricalEventImportItem>> FetchEventsForDateAsync(string monthDay,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches historical events for a date range.
    /// </summary>
    Task<List<HistoricalEventImportItem>> FetchEventsForRangeAsync(string startMonthDay, string endMonthDay,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetches all available historical events (may be expensive for some sources).
    /// </summary>
    Task<List<HistoricalEventImportItem>> FetchAllEventsAsync(int maxResults = 1000,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches for events by term/keyword.
    /// </summary>
    Task<List<HistoricalEventImportItem>> SearchEventsAsync(string query,
        CancellationToken cancellationToken = default);
}
