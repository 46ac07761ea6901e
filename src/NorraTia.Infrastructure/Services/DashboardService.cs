/*
 * Builds the read-only figures behind an organization's dashboard. These are item, photo and
 * maintenance counts, month-to-date counts, total purchase value, breakdowns by type and scale,
 * recent photos, a mixed recent-activity feed and quota usage. Each database method creates its
 * own TenantDbContext from the factory, sets the tenant id on it, runs its queries one after
 * another and disposes the context when it returns. GetDashboardStatsAsync calls
 * GetRecentActivityAsync for its activity list, and that call opens a second context of its own.
 * Quota figures come from the subscription enforcement service rather than from these queries, and
 * failures other than cancellation are logged and turned into empty or zeroed results instead of
 * being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using NorraTia.Application.Common.Models;
using NorraTia.Application.DTOs.Admin;
using NorraTia.Application.DTOs.Dashboard;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Dashboard Service Implementation
/// 
/// - Sequential queries on a single context per call
/// - Efficient database-side aggregations
/// </summary>
public class DashboardService : IDashboardService
{
    /// <summary>
    /// A factory is held instead of a context, so each call works on a fresh context that no other
    /// call shares.
    /// </summary>
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    /// <summary>
    /// Used only by GetQuotaUsageAsync.
    /// </summary>
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly ILogger<DashboardService> _logger;
    
    public DashboardService(
        IDbContextFactory<TenantDbContext> contextFactory,
        ISubscriptionEnforcementService subscriptionEnforcement,
        ILogger<DashboardService> logger)
    {
        _contextFactory = contextFactory;
        _subscriptionEnforcement = subscriptionEnforcement;
        _logger = logger;
    }

    /// <summary>
    /// Get comprehensive dashboard statistics for an organization.
    /// PERFORMANCE: Optimized queries with efficient aggregations.
    /// </summary>
    public async Task<DashboardStatsDto> GetDashboardStatsAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        // The first catch rethrows cancellation; any other exception falls to the second catch and
        // yields an all-zero result.
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Called before any query runs on this context.
            context.SetTenantId(organizationId);
            
            _logger.LogInformation("Loading dashboard stats for organization {OrganizationId}", organizationId);
            
            var now = DateTime.UtcNow;
            // First instant of the current UTC month. At 15:20 UTC on the 17th this is midnight
            // UTC on the 1st, and every "this month" count below compares CreatedAt against it.
            var startOfMonth = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            
            // Execute queries sequentially to avoid connection issues
            var totalRollingStock = await context.RollingStocks
                .IgnoreQueryFilters()
                .Where(rs => rs.OrganizationId == organizationId && rs.DeletedAt == null)
                .CountAsync(cancellationToken);
                
            // Every query in this method bypasses global query filters with IgnoreQueryFilters, so
            // each one states the organization and DeletedAt == null conditions itself. Dropping
            // either condition would count other organizations' rows or deleted rows.
            var itemsAddedThisMonth = await context.RollingStocks
                .IgnoreQueryFilters()
                .Where(rs => rs.OrganizationId == organizationId && rs.DeletedAt == null && rs.CreatedAt >= startOfMonth)
                .CountAsync(cancellationToken);
                
            // Rows without a purchase price are excluded, and the ?? 0 only gives Sum a
            // non-nullable selector. Prices of 100, none and 50 give 150.
            var totalValue = await context.RollingStocks
                .IgnoreQueryFilters()
                .Where(rs => rs.OrganizationId == organizationId && rs.DeletedAt == null && rs.PurchasePrice.HasValue)
                .SumAsync(rs => rs.PurchasePrice ?? 0, cancellationToken);
                
            var totalPhotos = await context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null)
                .CountAsync(cancellationToken);
                
            var photosThisMonth = await context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null && p.CreatedAt >= startOfMonth)
                .CountAsync(cancellationToken);
                
            // Counts photos whose AnalysisCompletedAt is set, whatever month they were created in.
            var photosAnalyzed = await context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null && p.AnalysisCompletedAt != null)
                .CountAsync(cancellationToken);
                
            var totalMaintenance = await context.MaintenanceRecords
                .IgnoreQueryFilters()
                .Where(mr => mr.DeletedAt == null && mr.OrganizationId == organizationId)
                .CountAsync(cancellationToken);
                
            // Uses the same month boundary as the item and photo counts above.
            var maintenanceLogsThisMonth = await context.MaintenanceRecords
                .IgnoreQueryFilters()
                .Where(mr => mr.DeletedAt == null && mr.CreatedAt >= startOfMonth && mr.OrganizationId == organizationId)
                .CountAsync(cancellationToken);
            
            // Group by queries
            var itemsByType = (await context.RollingStocks
                .IgnoreQueryFilters()
                .Where(rs => rs.OrganizationId == organizationId && rs.DeletedAt == null)
                .GroupBy(rs => rs.Type)
                .Select(g => new { Type = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Type, x => x.Count, cancellationToken))
                .ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value);
                
            // A null Scale is grouped under "Unknown", together with any stored scale that is
            // literally "Unknown".
            var itemsByScale = await context.RollingStocks
                .IgnoreQueryFilters()
                .Where(rs => rs.OrganizationId == organizationId && rs.DeletedAt == null)
                .GroupBy(rs => rs.Scale ?? "Unknown")
                .Select(g => new { Scale = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Scale, x => x.Count, cancellationToken);
                
            // Runs on its own context from the factory while this one is still open. It catches
            // its own non-cancellation errors and returns an empty list, so a failure there leaves
            // the other figures intact, while a cancellation reaches the handler below.
            var recentActivity = await GetRecentActivityAsync(organizationId, 10, cancellationToken);
            
            // TotalItems and TotalRollingStock carry the same count. The ItemsByType keys are the
            // ToString() text of each type value, converted in memory after the database grouping.
            return new DashboardStatsDto
            {
                TotalItems = totalRollingStock,
                TotalRollingStock = totalRollingStock,
                ItemsAddedThisMonth = itemsAddedThisMonth,
                TotalValue = totalValue,
                TotalPhotos = totalPhotos,
                PhotosThisMonth = photosThisMonth,
                PhotosAnalyzed = photosAnalyzed,
                TotalMaintenance = totalMaintenance,
                MaintenanceLogsThisMonth = maintenanceLogsThisMonth,
                ItemsByType = itemsByType,
                ItemsByScale = itemsByScale,
                RecentActivity = recentActivity
            };
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Dashboard stats query cancelled for organization {OrganizationId}", organizationId);
            // Rethrown so the caller sees the cancellation instead of a zeroed result.
            throw;
        }
        catch (Exception ex)
        {
            // Callers get the same zeros and empty collections as an organization with no data
            // would produce, and only this log entry tells the two apart.
            _logger.LogError(ex, "Error loading dashboard stats for organization {OrganizationId}", organizationId);
            // Return empty stats instead of throwing
            return new DashboardStatsDto
            {
                TotalItems = 0,
                TotalRollingStock = 0,
                ItemsAddedThisMonth = 0,
                TotalValue = 0,
                TotalPhotos = 0,
                PhotosThisMonth = 0,
                PhotosAnalyzed = 0,
                TotalMaintenance = 0,
                MaintenanceLogsThisMonth = 0,
                ItemsByType = new Dictionary<string, int>(),
                ItemsByScale = new Dictionary<string, int>(),
                RecentActivity = new List<ActivityDto>()
            };
        }
    }

    /// <summary>
    /// Get recent photos for an organization with optimized queries.
    /// PERFORMANCE: Uses efficient queries with minimal database round trips.
    /// </summary>
    public async Task<List<RecentPhotoDto>> GetRecentPhotosAsync(Guid organizationId, int limit = 10, CancellationToken cancellationToken = default)
    {
        try
        {
            // A separate context from the one GetDashboardStatsAsync uses, created and disposed
            // within this call.
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            context.SetTenantId(organizationId);
            
            _logger.LogInformation("Loading recent photos for organization {OrganizationId}", organizationId);
            
            // First, get the photos with basic info
            var photos = await context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null && p.EntityType == "RollingStock")
                .OrderByDescending(p => p.CreatedAt)
                .Take(limit)
                .ToListAsync(cancellationToken);
            
            // With no photos, the method returns before the second query is sent.
            if (!photos.Any())
            {
                return new List<RecentPhotoDto>();
            }
            
            // Then get the corresponding rolling stock items
            var rollingStockIds = photos.Select(p => p.EntityId).Distinct().ToList();
            // Loads every item the photos refer to in one query, keyed by Id, so the projection
            // below finds names in memory. The Distinct above keeps repeated ids out of the
            // Contains list.
            var rollingStocks = await context.RollingStocks
                .IgnoreQueryFilters()
                .Where(r => rollingStockIds.Contains(r.Id))
                .ToDictionaryAsync(r => r.Id, cancellationToken);
            
            // Keeps the newest-first photo order. A missing Url becomes an empty string.
            // RollingStockName is RoadName and ReportingMark joined by a space, or null when no
            // item with the photo's EntityId was loaded.
            return photos.Select(p => new RecentPhotoDto
            {
                Id = p.Id,
                Url = p.Url ?? string.Empty,
                Caption = p.Caption,
                CreatedAt = p.CreatedAt,
                RollingStockName = rollingStocks.ContainsKey(p.EntityId) ? 
                    $"{rollingStocks[p.EntityId].RoadName} {rollingStocks[p.EntityId].ReportingMark}" : null
            }).ToList();
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Recent photos query cancelled for organization {OrganizationId}", organizationId);
            // Rethrown so cancellation is not turned into an empty list by the handler below.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading recent photos for organization {OrganizationId}", organizationId);
            // A failure looks the same to the caller as an organization without photos.
            return new List<RecentPhotoDto>();
        }
    }

    /// <summary>
    /// Get recent activity for an organization.
    /// Combines the latest rolling stock, photo and maintenance entries.
    /// </summary>
    public async Task<List<ActivityDto>> GetRecentActivityAsync(Guid organizationId, int limit = 10, CancellationToken cancellationToken = default)
    {
        try
        {
            using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // Called before the three queries below, all of which run on this one context in
            // sequence.
            context.SetTenantId(organizationId);
            
            _logger.LogInformation("Loading recent activity for organization {OrganizationId}", organizationId);
            
            // PERFORMANCE: Execute queries sequentially on same connection to avoid SqlConnection issues
            var activities = new List<ActivityDto>();
            
            // Query rolling stocks
            var rollingStockActivities = await context.RollingStocks
                .IgnoreQueryFilters()
                .Where(rs => rs.OrganizationId == organizationId && rs.DeletedAt == null)
                .OrderByDescending(rs => rs.CreatedAt)
                .Take(limit / 2)
                .Select(rs => new ActivityDto
                {
                    Type = "added",
                    Description = $"Added {rs.RoadName} {rs.ReportingMark}",
                    Timestamp = rs.CreatedAt
                })
                .ToListAsync(cancellationToken);
            // The queries split the limit by integer division. With limit 10 they take 5 items, 2
            // photos and 2 maintenance entries, so at most 9 activities come back. With limit 3
            // they take 1, 0 and 0.
            activities.AddRange(rollingStockActivities);
            
            // Query photos
            var photoActivities = await context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null)
                .OrderByDescending(p => p.CreatedAt)
                .Take(limit / 4)
                .Select(p => new ActivityDto
                {
                    Type = "photo",
                    Description = p.Caption ?? "Uploaded photo",
                    Timestamp = p.CreatedAt
                })
                .ToListAsync(cancellationToken);
            // A photo with no Caption is described as "Uploaded photo".
            activities.AddRange(photoActivities);
            
            // Query maintenance
            var maintenanceActivities = await context.MaintenanceRecords
                .IgnoreQueryFilters()
                .Where(mr => mr.DeletedAt == null && mr.OrganizationId == organizationId)
                .OrderByDescending(mr => mr.CreatedAt)
                .Take(limit / 4)
                .Select(mr => new ActivityDto
                {
                    Type = "maintenance",
                    Description = "Performed maintenance",
                    Timestamp = mr.CreatedAt
                })
                .ToListAsync(cancellationToken);
            // Maintenance entries carry a fixed description, and only CreatedAt is read from the
            // record.
            activities.AddRange(maintenanceActivities);
            
            // Sort combined results and take the requested limit
            return activities
                .OrderByDescending(a => a.Timestamp)
                .Take(limit)
                .ToList();
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Recent activity query cancelled for organization {OrganizationId}", organizationId);
            // Rethrown so cancellation propagates; GetDashboardStatsAsync passes it on through its
            // own cancellation handler.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading recent activity for organization {OrganizationId}", organizationId);
            // GetDashboardStatsAsync puts this empty list into its result as-is when this method
            // fails.
            return new List<ActivityDto>();
        }
    }

    /// <summary>
    /// Get quota usage for an organization.
    /// Delegates to SubscriptionEnforcementService.
    /// </summary>
    public async Task<QuotaUsageDto> GetQuotaUsageAsync(Guid organizationId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Loading quota usage for organization {OrganizationId}", organizationId);
            
            // No database context is created here; the enforcement service computes the figures.
            return await _subscriptionEnforcement.GetQuotaUsageAsync(organizationId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading quota usage for organization {OrganizationId}", organizationId);
            // Fallback result with plan "Unknown", zero usage and a period that starts and ends at
            // the current UTC time. This catch takes every exception, so a cancelled call also
            // ends here instead of throwing.
            return new QuotaUsageDto
            {
                OrganizationId = organizationId,
                PlanName = "Unknown",
                CurrentInventoryItems = 0,
                CurrentStorageBytes = 0,
                CurrentTeamMembers = 0,
                AiAnalysesThisMonth = 0,
                CurrentPeriodStart = DateTime.UtcNow,
                CurrentPeriodEnd = DateTime.UtcNow
            };
        }
    }
}
