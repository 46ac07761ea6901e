using NorraTia.Application.Common.Behaviors;

namespace NorraTia.Application.DTOs;

/// <summary>
/// One page of a list result with the paging figures the caller needs to move between pages.
/// </summary>
public class PagedResultDto<T> : IPagedResult
{
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int CurrentPage { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }
}
