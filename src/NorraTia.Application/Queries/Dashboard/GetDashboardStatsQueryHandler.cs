/*
 * Builds the dashboard summary for the current tenant: inventory count and value, active listings,
 * photo analysis, recent and monthly sales, items with recent maintenance, and the newest wire
 * activity. The handler reads the tenant id once. If there is none, it returns an empty result.
 * Otherwise it awaits a series of separate queries one after another on the same context. Each
 * query is filtered by that organization id, and the results are combined into a single
 * DashboardStatsDto.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Dashboard;

public class GetDashboardStatsQueryHandler : IQueryHandler<GetDashboardStatsQuery, DashboardStatsDto>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUser;
    /// <summary>
    /// Supplies the organization id that every query below filters on.
    /// </summary>
    private readonly ITenantService _tenantService;

    public GetDashboardStatsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUser,
        ITenantService tenantService)
    {
        _context = context;
        _currentUser = currentUser;
        _tenantService = tenantService;
    }

    public async Task<DashboardStatsDto> HandleAsync(GetDashboardStatsQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;

        // Without a tenant, no database query runs and every statistic keeps the DTO's default
        // value.
        if (tenantId == null)
        {
            return new DashboardStatsDto();
        }

        // Get inventory counts
        var totalInventoryItems = await _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId.Value && r.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Items with no CurrentValue count as zero in the total, and soft-deleted items are
        // excluded, just as in the count above.
        var totalInventoryValue = await _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId.Value && r.DeletedAt == null)
            .SumAsync(r => r.CurrentValue ?? 0, cancellationToken);

        // Get active listings count
        var activeListings = await _context.MarketplaceListings
            .Where(l => l.OrganizationId == tenantId.Value && l.Status == ListingStatus.Active)
            .CountAsync(cancellationToken);

        // Get photos analyzed count
        var photosAnalyzed = await _context.Photos
            .Where(p => p.OrganizationId == tenantId.Value && p.DeletedAt == null && p.AnalysisCompletedAt != null)
            .CountAsync(cancellationToken);

        // Get recent sales (last 30 days)
        var thirtyDaysAgo = DateTime.UtcNow.AddDays(-30);
        // The sale time is taken from UpdatedAt, so a sold listing counts if it was last updated
        // within the past 30 days. The same thirtyDaysAgo cutoff is reused for the maintenance
        // query below.
        var recentSales = await _context.MarketplaceListings
            .Where(l => l.OrganizationId == tenantId.Value 
                && l.Status == ListingStatus.Sold
                && l.UpdatedAt >= thirtyDaysAgo
                && l.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Get monthly revenue (current month sales, assuming sale price in cents)
        var startOfMonth = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
        // Sums SalePriceCents for listings sold since the first day of the current UTC month,
        // treating a missing price as zero. For example, sales of 1999 and 500 cents give 2499,
        // which is later divided by 100.0m to give 24.99.
        var monthlyRevenue = await _context.MarketplaceListings
            .Where(l => l.OrganizationId == tenantId.Value 
                && l.Status == ListingStatus.Sold
                && l.UpdatedAt >= startOfMonth
                && l.DeletedAt == null)
            .SumAsync(l => l.SalePriceCents ?? 0, cancellationToken);

        // Get inventory items with maintenance records in the last 30 days
        var itemsNeedingAttention = await _context.MaintenanceRecords
            .Where(m => m.OrganizationId == tenantId.Value && m.DeletedAt == null && m.CreatedAt >= thirtyDaysAgo)
            .Select(m => m.InventoryItemId)
            .Distinct()
            .CountAsync(cancellationToken);

        // Get recent activities (last 5 wires sent)
        var recentWires = await _context.Wires
            .Where(w => w.OrganizationId == tenantId.Value && w.DeletedAt == null && w.PrivacyLevel == 0)
            .OrderByDescending(w => w.SentAt)
            .Take(5)
            .Select(w => new RecentActivityDto
            {
                Type = w.WireType.ToString(),
                Description = w.Content ?? string.Empty,
                Timestamp = w.SentAt,
                IconName = GetWireIcon(w.WireType),
                Link = w.EntityId.HasValue ? $"/app/wires/{w.Id}" : null
            })
            .ToListAsync(cancellationToken);

        // RecentActivities holds at most five wires with PrivacyLevel 0, newest SentAt first. A
        // wire's Link is set only when it has an EntityId, and the link points to the wire's own
        // id.
        return new DashboardStatsDto
        {
            TotalInventoryItems = totalInventoryItems,
            TotalInventoryValue = totalInventoryValue,
            ActiveListings = activeListings,
            RecentSales = recentSales,
            MonthlyRevenue = monthlyRevenue / 100.0m, // Convert cents to dollars
            PhotosAnalyzed = photosAnalyzed,
            ItemsNeedingAttention = itemsNeedingAttention,
            RecentActivities = recentWires
        };
    }

    /// <summary>
    /// Wire types not listed here fall back to "message-square". The method is called inside the
    /// final Select projection, where EF Core runs it in memory on each fetched row.
    /// </summary>
    private static string GetWireIcon(WireType wireType)
    {
        return wireType switch
        {
            WireType.Call => "message-circle",
            WireType.Blast => "megaphone",
            WireType.Spark => "zap",
            WireType.Broadcast => "radio",
            _ => "message-square"
        };
    }
}
