/*
 * Carries the filters, sort key and paging for a line listing, plus the page of results it returns
 * with the total match count. Blank text filters and unset flags add no condition in the handler,
 * and paging defaults to the first page of 20.
 */
using NorraTia.Application.DTOs.Lines;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Lines;

public class GetAllLinesQuery : IQuery<GetAllLinesResult>
{
    public Guid? CurrentUserId { get; set; }
    public string? SearchTerm { get; set; }
    public string? LineType { get; set; }
    public string? Category { get; set; }
    public string? Region { get; set; }
    public bool? IsFeatured { get; set; }
    public bool? MyLinesOnly { get; set; }
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string SortBy { get; set; } = "MemberCount";
}

public class GetAllLinesResult
{
    public List<LineListDto> Lines { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// Rounds up, so 45 matches at 20 per page gives 3 pages.
    /// </summary>
    public int TotalPages => (int)Math.Ceiling((double)TotalCount / PageSize);
}
