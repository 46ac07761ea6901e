/*
 * Builds display alerts about collection valuations by running two count queries on the database
 * context and turning each positive count into a DTO. It first requires a current tenant id, then
 * counts items with no valuation and items with an old valuation. Each alert carries an icon
 * class, a colour class, a title and a message that includes the count.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Valuations;

public class GetMarketAlertsQueryHandler : IQueryHandler<GetMarketAlertsQuery, List<MarketAlertDto>>
{
    private readonly IApplicationDbContext _context;

    public GetMarketAlertsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<MarketAlertDto>> HandleAsync(GetMarketAlertsQuery query, CancellationToken cancellationToken)
    {
        var alerts = new List<MarketAlertDto>();
        
        var org = _context.CurrentTenantId;
        // Throws before any query runs when no current tenant id is set.
        if (org == null)
            throw new InvalidOperationException("No organization context");
            
        // Counts items that are not soft-deleted and have no valuation row of any date.
        var unvaluedCount = await _context.RollingStocks
            .Where(r => r.DeletedAt == null &&
                        !_context.Valuations.Any(v => v.RollingStockId == r.Id))
            .CountAsync(cancellationToken);
        
        if (unvaluedCount > 0)
        {
            alerts.Add(new MarketAlertDto
            {
                Icon = "fa-exclamation-triangle",
                Color = "text-amber-400",
                Title = "Items Need Valuation",
                Message = $"{unvaluedCount} items in your collection don't have current market valuations"
            });
        }
        
        var sixMonthsAgo = DateTime.UtcNow.AddMonths(-6);
        // Counts items, not rows: an item with valuations 8 and 1 months old still counts once
        // here.
        var staleCount = await _context.Valuations
            .Where(v => v.ValuationDate < sixMonthsAgo)
            .Select(v => v.RollingStockId)
            .Distinct()
            .CountAsync(cancellationToken);
            
        if (staleCount > 0)
        {
            alerts.Add(new MarketAlertDto
            {
                Icon = "fa-clock",
                Color = "text-blue-400",
                Title = "Schedule Re-Valuation",
                Message = $"{staleCount} items have valuations older than 6 months and should be updated"
            });
        }
        
        // The list is empty when both counts are zero, and the missing-valuation alert comes
        // first.
        return alerts;
    }
}

public class MarketAlertDto
{
    public string Icon { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
