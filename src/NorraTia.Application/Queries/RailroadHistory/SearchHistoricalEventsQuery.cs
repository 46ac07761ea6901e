using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailroadHistory;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailroadHistory;

/// <summary>
/// Query to search and filter historical events
/// </summary>
public class SearchHistoricalEventsQuery : IQuery<SearchHistoricalEventsResult>
{
    /// <summary>
    /// Text search across title, description, railroad, location, keywords
    /// </summary>
    public string? SearchTerm { get; set; }

    /// <summary>
    /// Filter by event type (e.g., Wreck, Construction, Innovation, etc.)
    /// </summary>
    public string? EventType { get; set; }

    /// <summary>
    /// Filter by country (e.g., "USA", "UK", "France")
    /// </summary>
    public string? Country { get; set; }

    /// <summary>
    /// Filter by railroad name (partial match)
    /// </summary>
    public string? RailroadName { get; set; }

    /// <summary>
    /// Filter by year range (from)
    /// </summary>
    public int? FromYear { get; set; }

    /// <summary>
    /// Filter by year range (to)
    /// </summary>
    public int? ToYear { get; set; }

    /// <summary>
    /// Filter by historical era (MilestoneAnniversary, Modern, Recent, Vintage, Historical, AncientHistory)
    /// </summary>
    public string? Era { get; set; }

    /// <summary>
    /// Only return milestone anniversaries
    /// </summary>
    public bool MilestonesOnly { get; set; }

    /// <summary>
    /// Maximum content rating to include (G, PG, PG-13, R, NC-17). Default: G
    /// </summary>
    public string MaxContentRating { get; set; } = "G";

    /// <summary>
    /// Sort by
    /// </summary>
    public SearchHistoricalEventsSortBy SortBy { get; set; }

    /// <summary>
    /// Sort descending (default: true for most recent first)
    /// </summary>
    public bool SortDescending { get; set; } = true;

    /// <summary>
    /// Page number (1-indexed)
    /// </summary>
    public int Page { get; set; } = 1;

    /// <summary>
    /// Page size (default: 20)
    /// </summary>
    public int PageSize { get; set; } = 20;
}

/// <summary>
/// Result for search query
/// </summary>
public class SearchHistoricalEventsResult
{
    public List<RailroadHistoricalEventDto> Events { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// PageSize of 0 gives Infinity or NaN before the int cast, so TotalPages is only meaningful
    /// for a positive PageSize. Example: 41 results at size 20 gives 3 pages.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);
    /// <summary>
    /// With no results TotalPages is 0, so HasNextPage is false even on page 1.
    /// </summary>
    public bool HasNextPage => Page < TotalPages;
    public bool HasPreviousPage => Page > 1;

    // Available filter values for UI
    public List<string> AvailableEventTypes { get; set; } = new();
    public List<string> AvailableCountries { get; set; } = new();
    public List<string> AvailableRailroads { get; set; } = new();
}
