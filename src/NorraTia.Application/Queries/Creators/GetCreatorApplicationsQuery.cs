/*
 * Defines the status filter, search, paging and sort inputs for listing creator applications. It
 * also defines the paged result, which carries per-status counts. Defaults are page 1, 20 per
 * page, newest application first.
 */
using NorraTia.Application.DTOs.Creators;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Queries.Creators;

public class GetCreatorApplicationsQuery
{
    public CreatorStatus? Status { get; set; }
    public string? SearchTerm { get; set; }
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string SortBy { get; set; } = "AppliedAt";
    public bool SortDescending { get; set; } = true;
}

public class GetCreatorApplicationsResult
{
    public List<CreatorApplicationListDto> Applications { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Example: a TotalCount of 41 with a PageSize of 20 gives Math.Ceiling(2.05) = 3 pages. A
    /// TotalCount of 0 gives 0 pages, so HasNextPage is false.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling(TotalCount / (double)PageSize);
    public bool HasPreviousPage => PageNumber > 1;
    public bool HasNextPage => PageNumber < TotalPages;
    public int PendingCount { get; set; }
    public int ApprovedCount { get; set; }
    public int RejectedCount { get; set; }
}
