/*
 * Builds a dashboard summary of non-deleted rolling stock: it loads each item's purchase price and
 * current value, then totals them in memory and derives the net change and percentage. An item's
 * current value is its newest valuation's estimate; without one, its stored current value; failing
 * that, its purchase price. A second query counts items with at least one valuation. The handler
 * requires a current tenant id and throws before any query runs when it is missing.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Valuations;

#region Get Valuation Summary Query (for Dashboard Widget)

public class GetValuationSummaryQuery : IQuery<ValuationSummaryDto>
{
    // No parameters - uses current tenant context
}

public class GetValuationSummaryQueryHandler : IQueryHandler<GetValuationSummaryQuery, ValuationSummaryDto>
{
    private readonly IApplicationDbContext _context;

    public GetValuationSummaryQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<ValuationSummaryDto> HandleAsync(
        GetValuationSummaryQuery query,
        CancellationToken cancellationToken)
    {
        var orgId = _context.CurrentTenantId;
        // A null tenant stops the handler with an exception, so no partial summary is returned.
        if (orgId == null)
        {
            throw new InvalidOperationException("No organization context");
        }

        // Get all rolling stock with purchase prices and their latest valuations
        var stockWithValuations = await _context.RollingStocks
            .Where(r => !r.DeletedAt.HasValue)
            .Select(r => new
            {
                r.Id,
                PurchasePrice = r.PurchasePrice ?? 0,
                CurrentValue = _context.Valuations
                    .Where(v => v.RollingStockId == r.Id)
                    .OrderByDescending(v => v.ValuationDate)
                    .Select(v => (decimal?)v.EstimatedValue)
                    .FirstOrDefault() ?? r.CurrentValue ?? (r.PurchasePrice ?? 0)
            })
            .ToListAsync(cancellationToken);

        // Sums run over the materialized list, where a missing purchase price is already 0. An
        // unvalued item with purchase price 500 and no stored current value counts 500 on both
        // sides, adding nothing to the net change.
        var totalPurchaseValue = stockWithValuations.Sum(i => i.PurchasePrice);
        var totalCurrentValue = stockWithValuations.Sum(i => i.CurrentValue);
        var netChange = totalCurrentValue - totalPurchaseValue;
        // Example: purchase 1000 and current 1200 give a net change of 200 and 20. A zero purchase
        // total yields 0 rather than dividing by zero.
        var netChangePercent = totalPurchaseValue > 0
            ? (netChange / totalPurchaseValue) * 100
            : 0;

        // Count items with and without valuations
        var itemsWithValuations = await _context.Valuations
            .Where(v => _context.RollingStocks.Any(r => r.Id == v.RollingStockId && !r.DeletedAt.HasValue))
            .Select(v => v.RollingStockId)
            .Distinct()
            .CountAsync(cancellationToken);

        // Counts all non-deleted items, including those with no purchase price.
        var totalItems = stockWithValuations.Count;
        // The valuation count is restricted to non-deleted stock, so valuations on deleted
        // items do not count here.
        var itemsNeedingValuation = totalItems - itemsWithValuations;

        return new ValuationSummaryDto
        {
            TotalPurchaseValue = totalPurchaseValue,
            TotalCurrentValue = totalCurrentValue,
            NetChange = netChange,
            NetChangePercent = netChangePercent,
            TotalItems = totalItems,
            ItemsWithValuations = itemsWithValuations,
            ItemsNeedingValuation = itemsNeedingValuation
        };
    }
}

public class ValuationSummaryDto
{
    public decimal TotalPurchaseValue { get; set; }
    public decimal TotalCurrentValue { get; set; }
    public decimal NetChange { get; set; }
    /// <summary>
    /// Expressed in percent units, so 20 means twenty percent, not a fraction.
    /// </summary>
    public decimal NetChangePercent { get; set; }
    public int TotalItems { get; set; }
    public int ItemsWithValuations { get; set; }
    /// <summary>
    /// Equals TotalItems minus ItemsWithValuations.
    /// </summary>
    public int ItemsNeedingValuation { get; set; }
}

#endregion

