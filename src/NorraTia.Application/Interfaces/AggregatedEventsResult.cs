/*
 * Holds the output of an event aggregation: the merged import items, a count for each source, and
 * an error message for each source.
 */
using NorraTia.Application.Commands.RailroadHistory;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of event aggregation operation.
/// </summary>
public class AggregatedEventsResult
{
    public List<HistoricalEventImportItem> Events { get; set; } = new();
    public Dictionary<string, int> EventsBySource { get; set; } = new();
    public Dictionary<string, string> SourceErrors { get; set; } = new();

    /// <summary>
    /// Computed from Events, so it always matches the list's current length.
    /// </summary>
    public int TotalEvents => Events.Count;
}
