/*
 * Returns the commodity catalog as DTOs sorted by category and then name, optionally narrowed to
 * one category. The handler builds a query over SimCommodityTypes, adds the category filter only
 * when one is given, and projects each row to CommodityTypeDto. The result is wrapped in
 * ListCommodityTypesResult. Any exception, cancellation included, is logged and turned into
 * Success = false with a generic message and an empty list instead of being rethrown.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Lists commodity types for waybill creation ? catalog feeds the add-waybill autocomplete.
/// RC.Feature.Waybills BR 4.3.6.
/// </summary>
public class ListCommodityTypesQuery : IQuery<ListCommodityTypesResult>
{
    /// <summary>
    /// Null or empty means every category is returned.
    /// </summary>
    public string? FilterByCategory { get; set; }
}

public class ListCommodityTypesResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Starts as an empty list, so a failed result carries no entries rather than null.
    /// </summary>
    public List<CommodityTypeDto> CommodityTypes { get; set; } = new();
}

public class ListCommodityTypesQueryHandler : IQueryHandler<ListCommodityTypesQuery, ListCommodityTypesResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ListCommodityTypesQueryHandler> _logger;

    public ListCommodityTypesQueryHandler(
        IApplicationDbContext context,
        ILogger<ListCommodityTypesQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<ListCommodityTypesResult> HandleAsync(
        ListCommodityTypesQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var commoditiesQuery = _context.SimCommodityTypes.AsQueryable();

            // Only null and "" skip the filter; a whitespace-only value such as " " is still
            // applied and matches only that exact category.
            if (!string.IsNullOrEmpty(query.FilterByCategory))
            {
                commoditiesQuery = commoditiesQuery.Where(c => c.Category == query.FilterByCategory);
            }

            // Sorting and the DTO projection are part of the database query, so only the mapped
            // columns are read.
            var commodities = await commoditiesQuery
                .OrderBy(c => c.Category)
                .ThenBy(c => c.Name)
                .Select(c => new CommodityTypeDto
                {
                    Id = c.Id,
                    Code = c.Code,
                    Name = c.Name,
                    Category = c.Category,
                    DefaultCarType = c.DefaultCarType,
                    AlternateCarTypes = c.AlternateCarTypes,
                    WeightPerCarTons = c.WeightPerCarTons,
                    IsPerishable = c.IsPerishable,
                    IsHazmat = c.IsHazmat,
                    IsBulk = c.IsBulk
                })
                .ToListAsync(cancellationToken);

            return new ListCommodityTypesResult
            {
                Success = true,
                CommodityTypes = commodities
            };
        }
        catch (Exception ex)
        {
            // The exception details go only to the log; callers see just the fixed message below.
            _logger.LogError(ex, "Error listing commodity types");
            return new ListCommodityTypesResult
            {
                Success = false,
                ErrorMessage = "An error occurred while listing commodity types"
            };
        }
    }
}
