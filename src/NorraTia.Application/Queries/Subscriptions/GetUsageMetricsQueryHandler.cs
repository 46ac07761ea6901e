/*
 * Collects the current tenant's usage figures and returns them as a UsageMetricsDto stamped with
 * the current UTC time. It counts inventory items, photos with their total file size, memberships,
 * photos analysed since the start of the current UTC month, and marketplace listings. Each figure
 * comes from its own EF Core query, and every query skips rows whose DeletedAt is set.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Subscriptions;

public class GetUsageMetricsQueryHandler : IQueryHandler<GetUsageMetricsQuery, UsageMetricsDto>
{
    /// <summary>
    /// The only dependency; every count is read through it and filtered by its CurrentTenantId.
    /// </summary>
    private readonly IApplicationDbContext _context;

    public GetUsageMetricsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The query argument is never read, so the result depends only on the context's tenant and the
    /// clock. Each query is awaited before the next starts, so only one runs on the context at a
    /// time.
    /// </summary>
    public async Task<UsageMetricsDto> HandleAsync(GetUsageMetricsQuery query, CancellationToken cancellationToken)
    {
        // With no tenant set, the filter becomes Guid.Empty, so the counts cover only rows whose
        // OrganizationId is that empty value.
        var organizationId = _context.CurrentTenantId ?? Guid.Empty;

        // Count inventory items (rolling stock items)
        var inventoryCount = await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Count photos and calculate storage in one query
        var photoStats = await _context.Photos
            .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null)
            .GroupBy(p => 1)
            .Select(g => new
            {
                Count = g.Count(),
                TotalBytes = g.Sum(p => p.FileSize)
            })
            .FirstOrDefaultAsync(cancellationToken);

        // Count team members
        var teamCount = await _context.OrganizationMemberships
            .Where(tm => tm.OrganizationId == organizationId && tm.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Count AI analyses this month (photos with analysis completed this month)
        var firstDayOfMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
        // The month start is midnight on day 1 of the current UTC month; on 15 March this gives 1
        // March 00:00. Photos never analysed, or analysed before that point, are left out.
        var aiAnalysesCount = await _context.Photos
            .Where(p => p.OrganizationId == organizationId &&
                       p.DeletedAt == null &&
                       p.AnalysisCompletedAt != null &&
                       p.AnalysisCompletedAt >= firstDayOfMonth)
            .CountAsync(cancellationToken);

        // Count marketplace listings
        var listingsCount = await _context.MarketplaceListings
            .Where(ml => ml.OrganizationId == organizationId && ml.DeletedAt == null)
            .CountAsync(cancellationToken);

        // photoStats is null when no photo matches, because the constant-key grouping then
        // produces no group, so photo count and storage fall back to 0.
        return new UsageMetricsDto
        {
            InventoryItemCount = inventoryCount,
            PhotoCount = photoStats?.Count ?? 0,
            StorageUsedBytes = photoStats?.TotalBytes ?? 0,
            TeamMemberCount = teamCount,
            AiAnalysesThisMonth = aiAnalysesCount,
            MarketplaceListingsCount = listingsCount,
            LastUpdated = DateTime.UtcNow
        };
    }
}
