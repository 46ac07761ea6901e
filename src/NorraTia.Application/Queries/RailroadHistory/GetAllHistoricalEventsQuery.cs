/*
 * Carries the paging and filter settings for a historical-events search, and the page of event
 * DTOs that comes back with the counts used to work out the page total.
 */
using NorraTia.Application.DTOs.RailroadHistory;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailroadHistory;

/// <summary>
/// Query to search railroad historical events
/// </summary>
public class GetAllHistoricalEventsQuery : IQuery<GetAllHistoricalEventsResult>
{
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 50;
    public bool IncludeInactive { get; set; }
    public bool IncludeDeleted { get; set; }
    public string? MonthDay { get; set; }
    public string? SearchTerm { get; set; }
}

/// <summary>
/// Result containing paged historical events
/// </summary>
public class GetAllHistoricalEventsResult
{
    public List<RailroadHistoricalEventDto> Events { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Rounds up so that a partial last page still counts: 101 events at 50 per page gives 2.02,
    /// which becomes 3 pages.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);
}
