/*
 * Builds a per-shop bad-order status list for the current tenant. One database query loads open
 * bad orders (Detected or Verified) plus those repaired since the lookback cutoff. The rows are
 * then grouped in memory by shop name. Each group gets in/out counts, a count of urgent open
 * orders, an availability percentage and an alert level. The list is ordered by open queue,
 * largest first, with ties broken by shop name.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles;

public class GetShopStatusQueryHandler : IQueryHandler<GetShopStatusQuery, Result<IReadOnlyList<ShopStatusDto>>>
{
    /// <summary>
    /// Group key for bad orders with neither a RIP track nor a location; it is reported like any
    /// other shop.
    /// </summary>
    private const string UnassignedShop = "Unassigned";

    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetShopStatusQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<ShopStatusDto>>> HandleAsync(GetShopStatusQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // No tenant gives an empty successful list rather than a failure.
        if (organizationId == Guid.Empty)
            return Result<IReadOnlyList<ShopStatusDto>>.Success(Array.Empty<ShopStatusDto>());

        // WindowDays of 0 or -5 becomes 30; a value of 14 puts the cutoff 14 days before the
        // current UTC time.
        var windowDays = query.WindowDays <= 0 ? 30 : query.WindowDays;
        var sinceUtc = DateTime.UtcNow.AddDays(-windowDays);

        // Open bad orders plus those repaired within the window.
        var grouped = await _context.BadOrders.AsNoTracking()
            .Where(b => b.OrganizationId == organizationId && b.DeletedAt == null
                && (b.Status == BadOrderStatus.Detected
                    || b.Status == BadOrderStatus.Verified
                    || (b.Status == BadOrderStatus.Repaired && b.RepairCompletedAt != null && b.RepairCompletedAt >= sinceUtc)))
            .Select(b => new { b.Status, b.Severity, b.RIPTrackAssignment, b.LocationFound })
            .ToListAsync(cancellationToken);

        // Case-insensitive keys merge "Shop A" and "shop a" into one shop, and the reported name
        // keeps the casing of the first row seen.
        var shops = grouped
            .GroupBy(
                b => ShopName(b.RIPTrackAssignment, b.LocationFound),
                StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var badOrdersIn = g.Count(b => b.Status is BadOrderStatus.Detected or BadOrderStatus.Verified);
                var badOrdersOut = g.Count(b => b.Status == BadOrderStatus.Repaired);
                // Counts open orders of Critical or High severity only; repaired orders never
                // count here.
                var criticalInQueue = g.Count(b => b.Status is BadOrderStatus.Detected or BadOrderStatus.Verified
                    && b.Severity is BadOrderSeverity.Critical or BadOrderSeverity.High);
                var total = badOrdersIn + badOrdersOut;
                // Repaired share of all counted orders, rounded: 1 out and 3 in gives round(25.0)
                // = 25.
                var availabilityPct = total == 0
                    ? 0
                    : (int)Math.Round(100.0 * badOrdersOut / total);
                // Alert takes precedence: 3 in and 1 out is Alert even with no urgent orders,
                // while Warn applies only when in ≤ out and an urgent order is waiting.
                var severity = badOrdersIn > badOrdersOut ? "Alert"
                    : criticalInQueue > 0 ? "Warn"
                    : "None";
                return new ShopStatusDto
                {
                    ShopName = g.Key,
                    BadOrdersIn = badOrdersIn,
                    BadOrdersOut = badOrdersOut,
                    CriticalInQueue = criticalInQueue,
                    AvailabilityPct = availabilityPct,
                    Severity = severity,
                };
            })
            .OrderByDescending(s => s.BadOrdersIn)
            .ThenBy(s => s.ShopName)
            .ToList();

        return Result<IReadOnlyList<ShopStatusDto>>.Success(shops);
    }

    // Keyed per shop by RIP track, falling back to the location found, so a bad order
    // always lands in exactly one shop.
    private static string ShopName(string ripTrack, string locationFound)
    {
        // Trimming keeps stray spaces from splitting one shop into two groups.
        if (!string.IsNullOrWhiteSpace(ripTrack))
            return ripTrack.Trim();
        if (!string.IsNullOrWhiteSpace(locationFound))
            return locationFound.Trim();
        return UnassignedShop;
    }
}
