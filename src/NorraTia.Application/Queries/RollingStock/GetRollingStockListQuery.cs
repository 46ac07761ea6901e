using NorraTia.Application.DTOs.RollingStock;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>
/// The current organisation's finished rolling stock, sorted by SortBy (newest, oldest, value,
/// name); paged only when Page and PageSize are both positive.
/// </summary>
public class GetRollingStockListQuery : IQuery<List<RollingStockDto>>
{
    public string? SortBy { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
