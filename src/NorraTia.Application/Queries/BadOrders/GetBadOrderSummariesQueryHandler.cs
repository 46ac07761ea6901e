using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.BadOrders;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.BadOrders;

/// <summary>
/// Builds one summary per rail car that has at least one open (Active or InRepair), non-deleted bad
/// order in the given organization; cars with no open bad order get no entry in the result.
/// </summary>
public class GetBadOrderSummariesQueryHandler : IQueryHandler<GetBadOrderSummariesQuery, List<BadOrderSummaryDto>>
{
    private readonly IApplicationDbContext _context;

    public GetBadOrderSummariesQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<List<BadOrderSummaryDto>> HandleAsync(
        GetBadOrderSummariesQuery query,
        CancellationToken cancellationToken = default)
    {
        // An empty id list returns an empty result without a database round trip.
        if (!query.RollingStockIds.Any())
            return new List<BadOrderSummaryDto>();

        // Load all active bad orders for the requested assets in a single query, keyed by
        // RollingStockId.
        // Each returned summary has HasActiveBadOrder set to true, because only cars with open bad
        // orders form groups. DaysOut counts whole days; for example, 2.9 days outstanding becomes
        // 2.
        return await _context.BadOrders
            .Where(b => b.OrganizationId == query.OrganizationId
                     && query.RollingStockIds.Contains(b.RollingStockId))
            .Where(b => b.Status == BadOrderStatus.Active || b.Status == BadOrderStatus.InRepair)
            .Where(b => !b.DeletedAt.HasValue)
            .GroupBy(b => b.RollingStockId)
            .Select(g => new BadOrderSummaryDto
            {
                RollingStockId = g.Key,
                HasActiveBadOrder = true,
                // Worst severity across this asset's open bad orders, then repair
                // priority as a tiebreak.
                Severity = g.OrderByDescending(b => b.Severity)
                            .ThenByDescending(b => b.RepairPriority)
                            .Select(b => b.Severity.ToString())
                            .FirstOrDefault(),
                // Days the oldest open bad order has been outstanding.
                DaysOut = g.OrderBy(b => b.CreatedAt)
                           .Select(b => (int)(DateTime.UtcNow - b.CreatedAt).TotalDays)
                           .FirstOrDefault()
            })
            .ToListAsync(cancellationToken);
    }
}
