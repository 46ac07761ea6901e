/*
 * Types for a rolling stock search. The incoming query holds the user's filters, paging and sort.
 * The result holds one page of items with paging figures. The criteria object carries the query's
 * fields one for one, adds OrganizationId and replaces the nullable SortBy with a non-null one.
 */
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>
/// Filtered, sorted, paged search of the current organisation's rolling stock. Page size is
/// clamped to 1..100 by the handler.
/// </summary>
public class SearchRollingStockQuery : IQuery<SearchRollingStockResult>
{
    public string? SearchTerm { get; set; }
    public RollingStockType? Type { get; set; }
    public string? Scale { get; set; }
    public string? Manufacturer { get; set; }
    public ItemCondition? Condition { get; set; }
    public Guid? LocationId { get; set; }
    /// <summary>
    /// Tag names to filter on; null and an empty list are distinct values here.
    /// </summary>
    public List<string>? Tags { get; set; }
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
    public bool? HasPhotos { get; set; }
    public bool? HasDcc { get; set; }
    public bool? HasSound { get; set; }
    /// <summary>
    /// Page numbers start at 1 by default.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 25;
    public string? SortBy { get; set; }
    /// <summary>
    /// False by default, so results sort ascending unless asked otherwise.
    /// </summary>
    public bool SortDescending { get; set; }
}

public class SearchRollingStockResult
{
    public List<RollingStockListDto> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int TotalPages { get; set; }
    public bool HasNextPage { get; set; }
    public bool HasPreviousPage { get; set; }
}

/// <summary>
/// The search filters with the tenant and the clamped paging, as handed to the repository.
/// </summary>
public class RollingStockSearchCriteria
{
    /// <summary>
    /// The tenant the search is confined to; it never comes from the query.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public string? SearchTerm { get; set; }
    public RollingStockType? Type { get; set; }
    public string? Scale { get; set; }
    public string? Manufacturer { get; set; }
    public ItemCondition? Condition { get; set; }
    public Guid? LocationId { get; set; }
    public List<string>? Tags { get; set; }
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
    public bool? HasPhotos { get; set; }
    public bool? HasDcc { get; set; }
    public bool? HasSound { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// CreatedAt is used when the criteria is built without setting SortBy.
    /// </summary>
    public string SortBy { get; set; } = "CreatedAt";
    public bool SortDescending { get; set; }
}
