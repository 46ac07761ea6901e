/*
 * Holds the request and response shapes for a bulk import of railroad historical events; no import
 * logic lives here. The command carries the items to import, flags for updating existing matches
 * and skipping duplicates, and a source label. The result reports a count for each outcome,
 * per-item failures and the ids of newly imported events.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailroadHistory;

public class ImportHistoricalEventsCommand : ICommand<ImportHistoricalEventsResult>
{
    public List<HistoricalEventImportItem> Events { get; set; } = new();
    public bool UpdateExisting { get; set; } = false;
    public bool SkipDuplicates { get; set; } = true;
    public string Source { get; set; } = string.Empty;
}

public class HistoricalEventImportItem
{
    public string MonthDay { get; set; } = string.Empty;
    public int EventYear { get; set; }
    public string Title { get; set; } = string.Empty;
    public string ShortDescription { get; set; } = string.Empty;
    public string DetailedDescription { get; set; } = string.Empty;
    public string? EventType { get; set; }
    public string? RailroadName { get; set; }
    public string? Location { get; set; }
    public string? Country { get; set; }
    public string? Keywords { get; set; }
    /// <summary>
    /// Priority defaults to 5 and ContentRating, below, to "G" when the sender leaves them unset.
    /// </summary>
    public int Priority { get; set; } = 5;
    public string? SourceUrl { get; set; }
    public string? SourceAttribution { get; set; }
    public string? ImageUrl { get; set; }
    public string? ContentWarnings { get; set; }
    public int? FatalityCount { get; set; }
    public int? InjuryCount { get; set; }
    public string ContentRating { get; set; } = "G";
}

public class ImportHistoricalEventsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int ImportedCount { get; set; }
    public int DuplicateCount { get; set; }
    public int UpdatedCount { get; set; }
    public int FailedCount { get; set; }
    public List<ImportFailure> Failures { get; set; } = new();
    public List<Guid> ImportedEventIds { get; set; } = new();
}

/// <summary>
/// Identifies a failed item by MonthDay, year and title, since import items carry no id, and pairs
/// it with a text Reason.
/// </summary>
public class ImportFailure
{
    public string MonthDay { get; set; } = string.Empty;
    public int EventYear { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}
