/*
 * Ranks the current tenant's non-deleted rolling stock by how far each item's value has moved from
 * its purchase price, with the largest move first in either direction. The database query takes
 * each item's value from its latest valuation, then falls back to the item's own current value,
 * then to its purchase price. Percentages, ordering and the limit are applied in memory after the
 * query runs.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Valuations;

public class GetTrendingValuationsQueryHandler
    : IQueryHandler<GetTrendingValuationsQuery, List<TrendingValuationDto>>
{
    private readonly IApplicationDbContext _context;

    public GetTrendingValuationsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Only items with a purchase price above zero are loaded, so the percentage division never
    /// divides by zero. The cast to decimal? lets FirstOrDefault return null for an item with no
    /// valuations, so the fallbacks apply. Example: bought at 200 and now worth 150 gives -25 and
    /// "down", which ranks level with an item at 250 (+25). A change of zero counts as "up".
    /// </summary>
    public async Task<List<TrendingValuationDto>> HandleAsync(
        GetTrendingValuationsQuery query,
        CancellationToken cancellationToken)
    {
        // Throws before any query runs when no tenant is set.
        var organizationId = _context.CurrentTenantId
            ?? throw new InvalidOperationException("No organization context");

        // Get rolling stock with valuations where purchase price exists
        var items = await _context.RollingStocks
            .Where(r => !r.DeletedAt.HasValue)
            .Where(r => r.PurchasePrice.HasValue && r.PurchasePrice > 0)
            .Select(r => new
            {
                Name = r.RoadName ?? "Unknown",
                Category = r.Type.ToString(),
                PurchasePrice = r.PurchasePrice.Value,
                CurrentValue = _context.Valuations
                        .Where(v => v.RollingStockId == r.Id)
                        .OrderByDescending(v => v.ValuationDate)
                        .Select(v => (decimal?)v.EstimatedValue)
                        .FirstOrDefault()
                    ?? r.CurrentValue
                    ?? r.PurchasePrice.Value
            })
            .ToListAsync(cancellationToken);

        // Calculate change percent and sort
        return items
            .Select(i => new
            {
                i.Name,
                i.Category,
                i.CurrentValue,
                ChangePercent = ((i.CurrentValue - i.PurchasePrice) / i.PurchasePrice) * 100
            })
            .OrderByDescending(i => Math.Abs(i.ChangePercent))
            .Take(query.Limit)
            .Select(i => new TrendingValuationDto
            {
                Name = i.Name,
                Category = i.Category,
                ChangePercent = i.ChangePercent,
                CurrentValue = i.CurrentValue,
                Direction = i.ChangePercent >= 0 ? "up" : "down"
            })
            .ToList();
    }
}

public class TrendingValuationDto
{
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// Holds a percentage, such as 25 for a 25% rise, not a fraction, and it is not rounded.
    /// </summary>
    public decimal ChangePercent { get; set; }
    public decimal CurrentValue { get; set; }
    public string Direction { get; set; } = string.Empty;
}
