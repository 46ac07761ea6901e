/*
 * Builds the valuation list for rolling stock that is not soft-deleted. One database query fetches
 * each item together with its most recent valuation, and in-memory mapping then derives the
 * current value, the gain or loss against purchase price, and a flag for stale or missing
 * valuations.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Valuations;

/// <summary>
/// Handles the query for valuation items, using each item's latest valuation.
/// </summary>
public class GetValuationItemsQueryHandler : IQueryHandler<GetValuationItemsQuery, List<ValuationItemDto>>
{
    private readonly IApplicationDbContext _context;

    public GetValuationItemsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<ValuationItemDto>> HandleAsync(GetValuationItemsQuery query, CancellationToken cancellationToken)
    {
        // Fails before any query runs when there is no current tenant.
        if (_context.CurrentTenantId is not { } tenantId)
            throw new InvalidOperationException("No organization context");

        var stockQuery = _context.RollingStocks
            .Where(r => r.DeletedAt == null);

        // The nested Valuations query picks the newest row by ValuationDate for each item, or null
        // if the item has none; ToListAsync runs it before the arithmetic below.
        var items = await stockQuery
            .Select(r => new
            {
                r.Id,
                Name = r.RoadName ?? "Unknown",
                r.Manufacturer,
                r.ModelNumber,
                r.PurchasePrice,
                LatestValuation = _context.Valuations
                    .Where(v => v.RollingStockId == r.Id)
                    .OrderByDescending(v => v.ValuationDate)
                    .FirstOrDefault()
            })
.ToListAsync(cancellationToken);

        return items.Select(i =>
        {
            // Uses the latest estimate, then the purchase price, then zero, so an item that was
            // never valued shows no change.
            var currentValue = i.LatestValuation?.EstimatedValue ?? i.PurchasePrice ?? 0;
            var purchasePrice = i.PurchasePrice ?? 0;
            var change = currentValue - purchasePrice;
            // The guard avoids dividing by zero; for example, a purchase of 200 with a value of
            // 250 gives a change of 50, which is 25 percent.
            var changePercent = purchasePrice > 0 ? (change / purchasePrice) * 100 : 0;

            // An item needs valuation when it has no valuation or its newest one is more than six
            // months older than the current UTC time.
            return new ValuationItemDto
            {
                Id = i.Id,
                Name = i.Name,
                Manufacturer = i.Manufacturer,
                ModelNumber = i.ModelNumber,
                PurchasePrice = i.PurchasePrice,
                CurrentValue = currentValue,
                Change = change,
                ChangePercent = changePercent,
                LastValuationDate = i.LatestValuation?.ValuationDate,
                Source = i.LatestValuation?.Source,
                ImageUrl = null,
                NeedsValuation = i.LatestValuation == null ||
                                i.LatestValuation.ValuationDate < DateTime.UtcNow.AddMonths(-6)
            };
        }).ToList();
    }
}

