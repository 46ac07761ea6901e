/*
 * Declares the car-card list request and its result. The request carries the layout, a page and
 * page size defaulting to 1 and 50, optional filters, and a sort column and direction. The result
 * carries one page of rows, a total count and an error message used when Success is false.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Query to list car cards with filtering, sorting, and pagination
/// </summary>
public class ListCarCardsQuery : IQuery<ListCarCardsResult>
{
    public Guid LayoutId { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 50;

    // Filters
    public CarCardStatus? FilterByStatus { get; set; }
    public string? FilterByCarType { get; set; }
    public Guid? FilterByLocationId { get; set; }
    public bool? FilterByForeign { get; set; }
    public bool? FilterByHasWaybill { get; set; }
    public string? SearchText { get; set; }

    // Sorting
    public CarCardSortColumn SortBy { get; set; }
    public bool SortDescending { get; set; }
}

public class ListCarCardsResult
{
    public bool Success { get; set; }
    public List<CarCardListDto> CarCards { get; set; } = new();
    public int TotalCount { get; set; }
    public string? ErrorMessage { get; set; }
}
