/*
 * Holds the optional filters, paging and sort settings for a query whose result is a list of
 * RollingStockDto.
 */
using NorraTia.SharedKernel;
using NorraTia.Application.DTOs.RollingStock;

namespace NorraTia.Application.Queries.RollingStock;

/// <summary>
/// Query to list rolling stock with filtering and pagination
/// </summary>
public class ListRollingStockQuery : IQuery<List<RollingStockDto>>
{
  public string? SearchTerm { get; set; }
  public string? Type { get; set; }
  public string? Scale { get; set; }
  public string? Condition { get; set; }
  public Guid? LocationId { get; set; }
  /// <summary>
  /// Unless set, Page is 1 and PageSize is 20.
  /// </summary>
  public int Page { get; set; } = 1;
  public int PageSize { get; set; } = 20;
  public string? SortBy { get; set; }
  public bool SortDescending { get; set; }
}
