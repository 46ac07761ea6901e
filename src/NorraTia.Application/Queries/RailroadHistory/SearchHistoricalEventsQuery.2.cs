using NorraTia.Application.DTOs.RailroadHistory;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailroadHistory;

/// <summary>
/// Query to search and retrieve historical events with filtering and pagination.
/// Public access with COPPA-compliant filtering by content rating.
/// </summary>
public class SearchHistoricalEventsQuery : IQuery<SearchHistoricalEventsResult>
{
    /// <summary>
    /// Maximum content rating to include (G, PG, PG-13, M, R)
    /// </summary>
    public string MaxContentRating { get; set; } = "G";

    /// <summary>
    /// Search term for title, description, or railroad name
    /// </summary>
    public string? SearchTerm { get; set; }

    /// <summary>
    /// Filter by event type
    /// </summary>
    public string? EventType { get; set; }

    /// <summary>
    /// Filter by country
    /// </summary>
    public string? Country { get; set; }

    /// <summary>
    /// Filter by railroad name
    /// </summary>
    public string? RailroadName { get; set; }

    /// <summary>
    /// Filter events from this year onwards
    /// </summary>
    public int? FromYear { get; set; }

    /// <summary>
    /// Filter events up to this year
    /// </summary>
    public int? ToYear { get; set; }

    /// <summary>
    /// Era filter (1800s, 1900-1950, 1950-2000, 2000+)
    /// </summary>
    public string? Era { get; set; }

    /// <summary>
    /// Only show milestone anniversaries (25, 50, 75, 100, 125, 150, 175, 200 years)
    /// </summary>
    public bool MilestonesOnly { get; set; }

    /// <summary>
    /// Page number (1-based)
    /// </summary>
    public int Page { get; set; } = 1;

    /// <summary>
    /// Items per page
    /// </summary>
    public int PageSize { get; set; } = 20;

    /// <summary>
    /// Sort order (date, title, railroad, country)
    /// </summary>
    public SearchHistoricalEventsSortBy SortBy { get; set; } = SearchHistoricalEventsSortBy.Date;

    /// <summary>
    /// Sort descending
    /// </summary>
    public bool SortDescending { get; set; } = true;
}
