/*
 * Builds one tenant's dashboard summary. It first checks that the caller's current tenant matches
 * the requested one. It then runs a series of awaited count queries through the shared context,
 * one after another, and reads the newest metrics snapshot row for that tenant. From these it
 * derives percentages and fills a single DashboardSummaryDto. Every time window and the snapshot
 * age are measured from one captured `now`. Snapshot-backed fields stay null, or zero for age,
 * when the tenant has no snapshot.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Dashboard;

/// <summary>
/// Builds the fleet/integrity summary by combining the latest snapshot entity (vision
/// telemetry) with live DB aggregates (counts, latest activity).
/// </summary>
public class GetDashboardSummaryQueryHandler : IQueryHandler<GetDashboardSummaryQuery, DashboardSummaryDto>
{
    /// <summary>
    /// Every query in HandleAsync goes through this context, and each one is awaited before the
    /// next starts.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Supplies CurrentTenantId, which gates the whole handler and is then the filter value for
    /// every query below.
    /// </summary>
    private readonly ITenantService _tenantService;

    public GetDashboardSummaryQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<DashboardSummaryDto> HandleAsync(GetDashboardSummaryQuery query, CancellationToken cancellationToken = default)
    {
        // Authorization: refuse cross-tenant reads. Prevents an authenticated user
        // from another tenant enumerating disposition/missing counts for arbitrary
        // TenantIds by guessing.
        var tenantId = _tenantService.CurrentTenantId;
        // A null current tenant and a mismatched one both take the empty-result path, so past this
        // check tenantId always holds the requested tenant.
        if (!tenantId.HasValue || tenantId.Value != query.TenantId)
        {
            // Returns empty rather than throwing — keeps dashboards forgiving when a
            // session has no tenant context yet while never leaking another tenant's data.
            return new DashboardSummaryDto { GeneratedAtUtc = DateTime.UtcNow };
        }

        // Captured once so the cutoffs, the snapshot age and GeneratedAtUtc all share one
        // reference instant. The windows below include rows exactly at the cutoff because they
        // compare with >=.
        var now = DateTime.UtcNow;
        var since24h = now.AddHours(-24);
        var since7d = now.AddDays(-7);
        var staleCutoff = now.AddDays(-90);

        // === Live aggregates (each is a single COUNT) ===
        var totalAssets = await _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId && r.DeletedAt == null)
            .CountAsync(cancellationToken);

        // The windows overlap rather than form buckets, so every asset counted in added24h is also
        // counted in added7d.
        var added7d = await _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId && r.DeletedAt == null && r.CreatedAt >= since7d)
            .CountAsync(cancellationToken);

        var added24h = await _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId && r.DeletedAt == null && r.CreatedAt >= since24h)
            .CountAsync(cancellationToken);

        // An asset whose UpdatedAt is null fails the >= comparison, so never-updated assets are
        // not counted as recently updated.
        var updated24h = await _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId && r.DeletedAt == null && r.UpdatedAt >= since24h)
            .CountAsync(cancellationToken);

        var updated7d = await _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId && r.DeletedAt == null && r.UpdatedAt >= since7d)
            .CountAsync(cancellationToken);

        // Per-asset stale: UpdatedAt < 90 days. Pairs with the tenant-wide
        // SnapshotAgeSeconds summary field for full staleness coverage.
        // Falls back to CreatedAt when UpdatedAt is never set.
        var staleAssets = await _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId
                        && r.DeletedAt == null
                        && (r.UpdatedAt ?? r.CreatedAt) < staleCutoff)
            .CountAsync(cancellationToken);

        // Soft-deleted = archived rolling stock. Uses IgnoreQueryFilters
        // because the global filter would otherwise hide them.
        var softDeletedAssets = await _context.RollingStocks
            .IgnoreQueryFilters()
            .Where(r => r.OrganizationId == tenantId && r.DeletedAt != null)
            .CountAsync(cancellationToken);

        var kitsDefined = await _context.Kits
            .Where(k => k.OrganizationId == tenantId && k.DeletedAt == null)
            .CountAsync(cancellationToken);

        // Distinct on RollingStockId counts an asset once even when it belongs to several kits, so
        // kit coverage is not inflated by multi-kit assets.
        var assetsAssignedToKits = await _context.KitItems
            .Where(ki => ki.OrganizationId == tenantId && ki.DeletedAt == null)
            .Select(ki => ki.RollingStockId)
            .Distinct()
            .CountAsync(cancellationToken);

        // Counts any asset whose VisionResults is null as awaiting analysis.
        var pendingVision = await _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId && r.DeletedAt == null && r.VisionResults == null)
            .CountAsync(cancellationToken);

        // Counts every failed log row for the tenant with no time window or DeletedAt filter,
        // unlike the snapshot's 7-day failure figures.
        var visionErrors = await _context.VisionAnalysisLogs
            .Where(v => v.OrganizationId == tenantId && v.Success == false)
            .CountAsync(cancellationToken);

        var rollingStockTypeName = nameof(RollingStock);
        // The photo's owner is matched by the string from nameof(RollingStock) plus EntityId. An
        // asset whose photos are all non-primary or soft-deleted still counts as missing a
        // primary.
        var assetsMissingPrimary = await _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId && r.DeletedAt == null)
            .Where(r => !_context.Photos.Any(p => p.OrganizationId == tenantId
                                                  && p.EntityType == rollingStockTypeName
                                                  && p.EntityId == r.Id
                                                  && p.IsPrimary
                                                  && p.DeletedAt == null))
            .CountAsync(cancellationToken);

        // One failing condition is enough to count the asset. An empty Manufacturer or Scale
        // counts the same as a null one.
        var assetsMissingMetadata = await _context.RollingStocks
            .Where(r => r.OrganizationId == tenantId
                        && r.DeletedAt == null
                        && (string.IsNullOrEmpty(r.Manufacturer) || string.IsNullOrEmpty(r.Scale) || r.Type == RollingStockType.Unknown))
            .CountAsync(cancellationToken);

        var duplicateSuspect = await _context.DuplicateGroups
            .Where(g => g.OrganizationId == tenantId && g.Status == DuplicateStatus.Pending)
            .CountAsync(cancellationToken);

        // Listings are the organization's by OrganizationId; SellerId names the member who listed.
        var activeListings = await _context.MarketplaceListings
            .Where(l => l.OrganizationId == tenantId && l.Status == ListingStatus.Active)
            .CountAsync(cancellationToken);

        // Counts every status other than Active, so active plus inactive covers all of the
        // tenant's listings.
        var inactiveListings = await _context.MarketplaceListings
            .Where(l => l.OrganizationId == tenantId && l.Status != ListingStatus.Active)
            .CountAsync(cancellationToken);

        // === Photo telemetry ===
        var photosTotal = await _context.Photos
            .Where(p => p.OrganizationId == tenantId && p.DeletedAt == null)
            .CountAsync(cancellationToken);

        var photos7d = await _context.Photos
            .Where(p => p.OrganizationId == tenantId && p.DeletedAt == null && p.CreatedAt >= since7d)
            .CountAsync(cancellationToken);

        // === Snapshot read (single latest row for the tenant) ===
        var snapshot = await _context.DashboardMetricsSnapshots
            .Where(s => s.OrganizationId == tenantId)
            .OrderByDescending(s => s.CapturedAtUtc)
            .FirstOrDefaultAsync(cancellationToken);

        // These defaults are what the DTO reports when the tenant has no snapshot row.
        int snapshotAgeSeconds = 0;
        double? avgClassifySeconds = null;
        double? maxClassifySeconds = null;
        double? failureRate = null;
        if (snapshot is not null)
        {
            // The cast truncates fractional seconds, so an age of 90.7 seconds is reported as 90.
            snapshotAgeSeconds = (int)(now - snapshot.CapturedAtUtc).TotalSeconds;

            avgClassifySeconds = snapshot.AvgVisionProcessingSeconds24h;
            maxClassifySeconds = snapshot.MaxVisionProcessingSeconds24h;

            // Guards against division by zero. For example, 3 failures and 27 successes give 3 /
            // 30 * 100 = 10 percent.
            if ((snapshot.VisionFailures7d + snapshot.VisionSuccess7d) > 0)
            {
                failureRate = (double)snapshot.VisionFailures7d
                    / (snapshot.VisionFailures7d + snapshot.VisionSuccess7d) * 100;
            }
        }

        // === Computed ratios ===
        var sevenDayGrowth = (totalAssets - added7d) > 0
            ? (double)added7d / (totalAssets - added7d) * 100
            : (added7d > 0 ? 100 : 0);

        // For example, 15 kit-assigned assets out of 60 gives 25 percent. A tenant with zero
        // assets reports 0 instead of dividing by zero.
        var kitCoveragePct = totalAssets > 0
            ? (double)assetsAssignedToKits / totalAssets * 100
            : 0;

        // GeneratedAtUtc reuses `now`, so it names the same instant the windows and the snapshot
        // age were computed from.
        return new DashboardSummaryDto
        {
            TotalAssets = totalAssets,
            AddedLast7Days = added7d,
            AddedLast24Hours = added24h,
            ActiveListings = activeListings,
            InactiveListings = inactiveListings,
            SoftDeletedAssets = softDeletedAssets,
            KitsDefined = kitsDefined,
            AssetsAssignedToKits = assetsAssignedToKits,
            PendingVisionAnalyses = pendingVision,
            VisionAnalysisErrors = visionErrors,
            AssetsMissingPrimaryPhoto = assetsMissingPrimary,
            AssetsMissingRequiredMetadata = assetsMissingMetadata,
            DuplicateSuspectAssets = duplicateSuspect,
            RecentlyUpdatedAssets24h = updated24h,
            RecentlyUpdatedAssets7d = updated7d,
            StaleAssetsOver90Days = staleAssets,
            PhotosTotal = photosTotal,
            PhotosLast7Days = photos7d,
            AvgVisionProcessingSecondsLast24h = avgClassifySeconds,
            MaxVisionProcessingSecondsLast24h = maxClassifySeconds,
            SevenDayGrowthPercent = sevenDayGrowth,
            VisionFailureRatePercent = failureRate,
            KitCoveragePercent = kitCoveragePct,
            GeneratedAtUtc = now,
            SnapshotAgeSeconds = snapshotAgeSeconds
        };
    }
}
