/*
 * Builds a month-by-month usage history for the current tenant, plus a growth summary over that
 * range. HandleAsync walks from the oldest month to the current one, runs five count queries per
 * month and collects one snapshot per month. It then passes the ordered list to CalculateSummary,
 * which compares the first and last snapshots through CalculateGrowthRate. Order matters: the
 * first entry is treated as the starting point and the last as the end.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Subscriptions;

public class GetUsageTrendsQueryHandler : IQueryHandler<GetUsageTrendsQuery, UsageTrendsDto>
{
    private readonly IApplicationDbContext _context;

    public GetUsageTrendsQueryHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<UsageTrendsDto> HandleAsync(GetUsageTrendsQuery query, CancellationToken cancellationToken)
    {
        // With no tenant id this falls back to Guid.Empty, which is also returned as
        // OrganizationId.
        var organizationId = _context.CurrentTenantId ?? Guid.Empty;
        var now = DateTime.UtcNow;
        var snapshots = new List<MonthlyUsageSnapshot>();

        // Generate snapshots for each month
        for (int i = query.MonthsBack - 1; i >= 0; i--)
        {
            // i counts down from MonthsBack - 1 to 0, so snapshots are added oldest first and end
            // with the current month; MonthsBack 3 yields now-2, now-1, now. A MonthsBack of zero
            // or less skips the loop and leaves the list empty.
            var monthStart = now.AddMonths(-i);
            var firstDayOfMonth = new DateTime(monthStart.Year, monthStart.Month, 1);
            // One tick before the next month starts, so the inclusive <= checks cover the whole
            // last day; March ends at 31 March 23:59:59.9999999. Rows count if created by then and
            // not deleted before then, whereas AI analyses count only within the month.
            var lastDayOfMonth = firstDayOfMonth.AddMonths(1).AddTicks(-1);

            // Count inventory items existing at the end of this month
            var inventoryCount = await _context.RollingStocks
                .Where(r => r.OrganizationId == organizationId && r.CreatedAt <= lastDayOfMonth && (r.DeletedAt == null || r.DeletedAt > lastDayOfMonth))
                .CountAsync(cancellationToken);

            // Count photos existing at the end of this month
            var photoStats = await _context.Photos
                .Where(p => p.OrganizationId == organizationId && p.CreatedAt <= lastDayOfMonth && (p.DeletedAt == null || p.DeletedAt > lastDayOfMonth))
                .GroupBy(p => 1)
                .Select(g => new { Count = g.Count(), TotalBytes = g.Sum(p => p.FileSize) })
                .FirstOrDefaultAsync(cancellationToken);

            // Count team members existing at the end of this month
            var teamCount = await _context.OrganizationMemberships
                .Where(tm => tm.OrganizationId == organizationId && tm.CreatedAt <= lastDayOfMonth && (tm.DeletedAt == null || tm.DeletedAt > lastDayOfMonth))
                .CountAsync(cancellationToken);

            // Count AI analyses completed in this month
            var aiAnalysesCount = await _context.Photos
                .Where(p => p.OrganizationId == organizationId && p.AnalysisCompletedAt != null && p.AnalysisCompletedAt >= firstDayOfMonth && p.AnalysisCompletedAt <= lastDayOfMonth)
                .CountAsync(cancellationToken);

            // Count marketplace listings existing at the end of this month
            var listingsCount = await _context.MarketplaceListings
                .Where(ml => ml.OrganizationId == organizationId && ml.CreatedAt <= lastDayOfMonth && (ml.DeletedAt == null || ml.DeletedAt > lastDayOfMonth))
                .CountAsync(cancellationToken);

            // Grouping all photo rows on a constant yields one row with both count and byte total;
            // with no matching photos FirstOrDefaultAsync gives null, hence the zero fallbacks.
            snapshots.Add(new MonthlyUsageSnapshot
            {
                Year = monthStart.Year,
                Month = monthStart.Month,
                MonthName = monthStart.ToString("MMM yyyy"),
                InventoryItemCount = inventoryCount,
                PhotoCount = photoStats?.Count ?? 0,
                StorageUsedBytes = photoStats?.TotalBytes ?? 0,
                TeamMemberCount = teamCount,
                AiAnalysesCount = aiAnalysesCount,
                MarketplaceListingsCount = listingsCount
            });
        }

        var summary = CalculateSummary(snapshots);

        return new UsageTrendsDto
        {
            OrganizationId = organizationId,
            MonthlySnapshots = snapshots,
            Summary = summary,
            LastUpdated = DateTime.UtcNow
        };
    }

    private UsageTrendsSummary CalculateSummary(List<MonthlyUsageSnapshot> snapshots)
    {
        // Fewer than two months gives no range to compare, so only the category is set.
        if (snapshots.Count < 2)
        {
            return new UsageTrendsSummary { FastestGrowingCategory = "N/A" };
        }

        var firstMonth = snapshots.First();
        var lastMonth = snapshots.Last();

        var inventoryGrowth = CalculateGrowthRate(firstMonth.InventoryItemCount, lastMonth.InventoryItemCount);
        var photoGrowth = CalculateGrowthRate(firstMonth.PhotoCount, lastMonth.PhotoCount);
        var storageGrowth = CalculateGrowthRate(firstMonth.StorageUsedBytes, lastMonth.StorageUsedBytes);
        var teamGrowth = CalculateGrowthRate(firstMonth.TeamMemberCount, lastMonth.TeamMemberCount);

        var growthRates = new Dictionary<string, decimal>
        {
            { "Inventory", inventoryGrowth },
            { "Photos", photoGrowth },
            { "Storage", storageGrowth },
            { "Team", teamGrowth }
        };

        // AI analyses and listings are not ranked here; if the highest rate is not above zero the
        // category becomes "None".
        var fastestGrowing = growthRates.OrderByDescending(kvp => kvp.Value).First();

        return new UsageTrendsSummary
        {
            InventoryGrowthRate = inventoryGrowth,
            PhotoGrowthRate = photoGrowth,
            StorageGrowthRate = storageGrowth,
            TeamGrowthRate = teamGrowth,
            TotalAiAnalyses = snapshots.Sum(s => s.AiAnalysesCount),
            FastestGrowingCategory = fastestGrowing.Value > 0 ? fastestGrowing.Key : "None"
        };
    }

    /// <summary>
    /// Percent change from start to end: 40 to 50 gives 25 and 10 to 5 gives -50. A zero start
    /// avoids division, returning 100 if anything was added and 0 otherwise.
    /// </summary>
    private decimal CalculateGrowthRate(long startValue, long endValue)
    {
        if (startValue == 0)
            return endValue > 0 ? 100 : 0;

        // Casting to decimal before dividing keeps the fraction instead of integer truncation.
        return ((decimal)(endValue - startValue) / startValue) * 100;
    }
}
