/*
 * Builds an organization's activity report by counting and listing rolling stock, photo,
 * maintenance record and document rows created within the last given number of days, measured back
 * from the current UTC time. GetActivityReportAsync calls each section builder in turn on the one
 * shared database context. Each builder catches its own exceptions, logs them and returns an empty
 * list or a default DTO, so one failing section leaves the rest of the report intact. Private
 * helpers resolve user display names and roles, derive initials and relative times, and map stock
 * types to icon and color classes for the returned DTOs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Reports;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Services;

public class ActivityReportService : IActivityReportService
{
    /// <summary>
    /// Most queries in this class call IgnoreQueryFilters, so any global filters on the context are
    /// off for them. The organization limit and the exclusion of soft-deleted rows then come only
    /// from the OrganizationId and DeletedAt conditions each of those queries spells out, and a new
    /// query of that kind must repeat them.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ActivityReportService> _logger;

    /// <summary>
    /// Gradient class pairs handed out to the most active users by rank. The list cycles when there
    /// are more than seven users, so rank index 7 gets the first entry again.
    /// </summary>
    private static readonly string[] AvatarGradients = new[]
    {
        "from-sky-500 to-blue-500",
        "from-purple-500 to-pink-500",
        "from-green-500 to-emerald-500",
        "from-amber-500 to-orange-500",
        "from-red-500 to-pink-500",
        "from-indigo-500 to-purple-500",
        "from-teal-500 to-cyan-500"
    };

    public ActivityReportService(
        IApplicationDbContext context,
        ILogger<ActivityReportService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Assembles the full report from the six section builders with fixed sizes: 20 recent
    /// activities, 5 users and 5 items. Only the recent-activity list receives activityType and
    /// userId; every other section covers all users and types in the organization. The builders are
    /// awaited one after another rather than started together, since they all query through the
    /// same EF Core context, which does not support overlapping operations.
    /// </summary>
    public async Task<ActivityReportDto> GetActivityReportAsync(
        Guid organizationId,
        int days = 30,
        string? activityType = null,
        string? userId = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Generating activity report for organization {OrganizationId}, {Days} days",
            organizationId, days);

        return new ActivityReportDto
        {
            Summary = await GetActivitySummaryAsync(organizationId, days, cancellationToken),
            ActivityByType = await GetActivityBreakdownAsync(organizationId, days, cancellationToken),
            RecentActivities = await GetRecentActivitiesAsync(organizationId, days, activityType, userId, 0, 20, cancellationToken),
            MostActiveUsers = await GetMostActiveUsersAsync(organizationId, days, 5, cancellationToken),
            PopularItems = await GetPopularItemsAsync(organizationId, days, 5, cancellationToken),
            Heatmap = await GetActivityHeatmapAsync(organizationId, days, cancellationToken)
        };
    }

    /// <summary>
    /// Computes headline counts for the window starting days ago and compares them with the window
    /// of equal length just before it. With days = 30 the current window is the last 30 days, and
    /// the previous one runs from 60 to 30 days ago, start inclusive and end exclusive. Any
    /// exception is logged and a default ActivitySummaryDto is returned in place of the figures.
    /// </summary>
    public async Task<ActivitySummaryDto> GetActivitySummaryAsync(
        Guid organizationId,
        int days = 30,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // startDate and previousStartDate come from a single UtcNow reading, so every query in
            // this call shares the same boundaries. A negative days value moves startDate into the
            // future, and all counts come out zero.
            var startDate = DateTime.UtcNow.AddDays(-days);
            var previousStartDate = startDate.AddDays(-days);

            // Get current period activities
            var itemsCreated = await _context.RollingStocks
                .IgnoreQueryFilters()
                .Where(r => r.OrganizationId == organizationId && r.CreatedAt >= startDate && r.DeletedAt == null)
                .CountAsync(cancellationToken);

            // Counts items created before the window but updated inside it. An item both created
            // and edited within the window is therefore counted once, in itemsCreated, and not
            // twice.
            var itemsUpdated = await _context.RollingStocks
                .IgnoreQueryFilters()
                .Where(r => r.OrganizationId == organizationId && 
                           r.UpdatedAt >= startDate && 
                           r.CreatedAt < startDate && 
                           r.DeletedAt == null)
                .CountAsync(cancellationToken);

            var photosUploaded = await _context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && p.CreatedAt >= startDate && p.DeletedAt == null)
                .CountAsync(cancellationToken);

            var maintenanceLogs = await _context.MaintenanceRecords
                .IgnoreQueryFilters()
                .Where(mr => mr.OrganizationId == organizationId && mr.CreatedAt >= startDate && mr.DeletedAt == null)
                .CountAsync(cancellationToken);

            // Get unique active users
            var activeUserIds = new HashSet<string>();
            // Active users are the distinct non-empty CreatedBy values across new rolling stock,
            // photos and maintenance records. Each query applies Distinct in the database, and the
            // HashSet removes users who appear in more than one source. Only creator ids are read,
            // so editing an existing item does not make a user active here.
            var userIdsFromStock = await _context.RollingStocks
                .IgnoreQueryFilters()
                .Where(r => r.OrganizationId == organizationId && r.CreatedAt >= startDate && r.DeletedAt == null)
                .Select(r => r.CreatedBy)
                .Distinct()
                .ToListAsync(cancellationToken);
            activeUserIds.UnionWith(userIdsFromStock.Where(id => !string.IsNullOrEmpty(id)));

            var userIdsFromPhotos = await _context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && p.CreatedAt >= startDate && p.DeletedAt == null)
                .Select(p => p.CreatedBy)
                .Distinct()
                .ToListAsync(cancellationToken);
            activeUserIds.UnionWith(userIdsFromPhotos.Where(id => !string.IsNullOrEmpty(id)));

            var userIdsFromMaintenance = await _context.MaintenanceRecords
                .IgnoreQueryFilters()
                .Where(mr => mr.OrganizationId == organizationId && mr.CreatedAt >= startDate && mr.DeletedAt == null)
                .Select(mr => mr.CreatedBy)
                .Distinct()
                .ToListAsync(cancellationToken);
            activeUserIds.UnionWith(userIdsFromMaintenance.Where(id => !string.IsNullOrEmpty(id)));

            // Previous period for comparison
            var prevItemsCreated = await _context.RollingStocks
                .IgnoreQueryFilters()
                .Where(r => r.OrganizationId == organizationId && 
                           r.CreatedAt >= previousStartDate && 
                           r.CreatedAt < startDate && 
                           r.DeletedAt == null)
                .CountAsync(cancellationToken);

            var prevPhotosUploaded = await _context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && 
                           p.CreatedAt >= previousStartDate && 
                           p.CreatedAt < startDate && 
                           p.DeletedAt == null)
                .CountAsync(cancellationToken);

            // The previous-period user set is built from rolling stock creators only, with the
            // same empty-id filtering as above.
            var prevActiveUserIds = new HashSet<string>();
            var prevUserIdsFromStock = await _context.RollingStocks
                .IgnoreQueryFilters()
                .Where(r => r.OrganizationId == organizationId && 
                           r.CreatedAt >= previousStartDate && 
                           r.CreatedAt < startDate && 
                           r.DeletedAt == null)
                .Select(r => r.CreatedBy)
                .Distinct()
                .ToListAsync(cancellationToken);
            prevActiveUserIds.UnionWith(prevUserIdsFromStock.Where(id => !string.IsNullOrEmpty(id)));

            // Example: 10 created, 4 updated, 6 photos and 2 maintenance logs give a total of 22,
            // and ItemsModified below is 14.
            var totalActivities = itemsCreated + itemsUpdated + photosUploaded + maintenanceLogs;
            var prevTotalActivities = prevItemsCreated + prevPhotosUploaded;

            // Each percentage change divides the difference by the previous count, multiplies by
            // 100 and rounds to one decimal. With 40 previously and 50 now, (50 - 40) / 40 * 100 =
            // 25.0. When the previous count is zero the division is skipped, and the change is 100
            // if there is any current activity, otherwise 0. ActiveUsersChange is a plain
            // difference in user counts, not a percentage: 7 now and 5 before give 2.
            return new ActivitySummaryDto
            {
                TotalActivities = totalActivities,
                ActiveUsers = activeUserIds.Count,
                ItemsModified = itemsCreated + itemsUpdated,
                PhotosUploaded = photosUploaded,
                TotalActivitiesChange = prevTotalActivities > 0 
                    ? Math.Round(((decimal)(totalActivities - prevTotalActivities) / prevTotalActivities) * 100, 1) 
                    : (totalActivities > 0 ? 100 : 0),
                ActiveUsersChange = activeUserIds.Count - prevActiveUserIds.Count,
                ItemsModifiedChange = prevItemsCreated > 0 
                    ? Math.Round(((decimal)(itemsCreated + itemsUpdated - prevItemsCreated) / prevItemsCreated) * 100, 1) 
                    : (itemsCreated + itemsUpdated > 0 ? 100 : 0),
                PhotosUploadedChange = prevPhotosUploaded > 0 
                    ? Math.Round(((decimal)(photosUploaded - prevPhotosUploaded) / prevPhotosUploaded) * 100, 1) 
                    : (photosUploaded > 0 ? 100 : 0)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting activity summary for organization {OrganizationId}", organizationId);
            return new ActivitySummaryDto();
        }
    }

    /// <summary>
    /// Merges three sources into one newest-first feed. activityType "inventory" selects new
    /// rolling stock and maintenance records, "photos" selects photos, and null selects all three;
    /// any other value matches no branch and yields an empty list. userId, when given, limits each
    /// source to rows with that creator. The result is the page that skip and take select from the
    /// merged, sorted list, and errors are logged and yield an empty list.
    /// </summary>
    public async Task<List<RecentActivityDto>> GetRecentActivitiesAsync(
        Guid organizationId,
        int days = 30,
        string? activityType = null,
        string? userId = null,
        int skip = 0,
        int take = 20,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var startDate = DateTime.UtcNow.AddDays(-days);
            var activities = new List<RecentActivityDto>();

            // Get new inventory items
            if (activityType == null || activityType == "inventory")
            {
                // Each source fetches its newest skip + take rows, because the merged page may be
                // drawn entirely from one source. With skip 20 and take 20, each source returns up
                // to 40 rows and the merge holds up to 120. The final Skip and Take then pick rows
                // 21 to 40 of the combined order.
                var itemActivities = await _context.RollingStocks
                    .IgnoreQueryFilters()
                    .Where(r => r.OrganizationId == organizationId && 
                               r.CreatedAt >= startDate && 
                               r.DeletedAt == null &&
                               (userId == null || r.CreatedBy == userId))
                    .OrderByDescending(r => r.CreatedAt)
                    .Take(skip + take)
                    .Select(r => new
                    {
                        r.Id,
                        r.Name,
                        r.CreatedAt,
                        r.CreatedBy,
                        r.RollingStockType
                    })
                    .ToListAsync(cancellationToken);

                foreach (var item in itemActivities)
                {
                    // Each row resolves its creator's display name through a separate lookup in
                    // GetUserDisplayNameAsync. A missing or unknown creator shows as Unknown User,
                    // with initials UU.
                    var userName = await GetUserDisplayNameAsync(item.CreatedBy, cancellationToken);
                    // The title lowercases the enum name of the stock type as it stands, without
                    // inserting spaces between words.
                    activities.Add(new RecentActivityDto
                    {
                        Id = item.Id,
                        Title = $"New {item.RollingStockType.ToString().ToLower()} added to inventory",
                        Description = item.Name,
                        UserName = userName,
                        UserInitials = GetInitials(userName),
                        Timestamp = item.CreatedAt,
                        TimeAgo = GetTimeAgo(item.CreatedAt),
                        ActivityType = ActivityType.ItemCreated,
                        Icon = "fas fa-plus",
                        IconColor = "text-green-400",
                        IconBg = "bg-green-500/20",
                        Badge = "Inventory",
                        BadgeClass = "badge-success",
                        EntityUrl = $"/app/assets/{item.Id}"
                    });
                }
            }

            // Get new photos
            if (activityType == null || activityType == "photos")
            {
                var photoActivities = await _context.Photos
                    .IgnoreQueryFilters()
                    .Where(p => p.OrganizationId == organizationId && 
                               p.CreatedAt >= startDate && 
                               p.DeletedAt == null &&
                               (userId == null || p.CreatedBy == userId))
                    .OrderByDescending(p => p.CreatedAt)
                    .Take(skip + take)
                    .Select(p => new
                    {
                        p.Id,
                        p.CreatedAt,
                        p.CreatedBy,
                        p.EntityId,
                        p.EntityType
                    })
                    .ToListAsync(cancellationToken);

                // Get related stock names
                var stockIds = photoActivities
                    .Where(p => p.EntityType == nameof(RollingStock))
                    .Select(p => p.EntityId)
                    .Distinct()
                    .ToList();

                // Names are loaded in one query keyed by the rolling stock ids collected above.
                // That id list already comes from the organization-scoped photo query, so this
                // query needs no organization condition of its own. Ids are primary keys, so the
                // dictionary keys do not repeat.
                var stockNames = await _context.RollingStocks
                    .IgnoreQueryFilters()
                    .Where(r => stockIds.Contains(r.Id))
                    .Select(r => new { r.Id, r.Name })
                    .ToDictionaryAsync(r => r.Id, r => r.Name, cancellationToken);

                foreach (var photo in photoActivities)
                {
                    var userName = await GetUserDisplayNameAsync(photo.CreatedBy, cancellationToken);
                    // A photo on another entity type, or one whose item was not returned above, is
                    // described as added to Unknown.
                    var entityName = photo.EntityType == nameof(RollingStock) && 
                                    stockNames.TryGetValue(photo.EntityId, out var name) 
                                    ? name : "Unknown";

                    // Only rolling stock photos get a link; photos on other entity types have a
                    // null EntityUrl.
                    activities.Add(new RecentActivityDto
                    {
                        Id = photo.Id,
                        Title = "Photo uploaded",
                        Description = $"Added photo to {entityName}",
                        UserName = userName,
                        UserInitials = GetInitials(userName),
                        Timestamp = photo.CreatedAt,
                        TimeAgo = GetTimeAgo(photo.CreatedAt),
                        ActivityType = ActivityType.PhotoUploaded,
                        Icon = "fas fa-camera",
                        IconColor = "text-primary-400",
                        IconBg = "bg-brand-primary/20",
                        Badge = "Photos",
                        BadgeClass = "badge-info",
                        EntityUrl = photo.EntityType == nameof(RollingStock) 
                                    ? $"/app/assets/{photo.EntityId}" 
                                    : null
                    });
                }
            }

            // Get maintenance logs
            if (activityType == null || activityType == "inventory")
            {
                // Maintenance records share the inventory filter with new rolling stock, so
                // activityType "inventory" returns both kinds. The item name is read from the
                // InventoryItem navigation inside the projection, which EF Core turns into a join.
                var maintenanceActivities = await _context.MaintenanceRecords
                    .IgnoreQueryFilters()
                    .Include(mr => mr.InventoryItem)
                    .Where(mr => mr.OrganizationId == organizationId && 
                                mr.CreatedAt >= startDate && 
                                mr.DeletedAt == null &&
                                (userId == null || mr.CreatedBy == userId))
                    .OrderByDescending(mr => mr.CreatedAt)
                    .Take(skip + take)
                    .Select(mr => new
                    {
                        mr.Id,
                        mr.Description,
                        mr.CreatedAt,
                        mr.CreatedBy,
                        RollingStockName = mr.InventoryItem.Name,
                        mr.InventoryItemId
                    })
                    .ToListAsync(cancellationToken);

                foreach (var maint in maintenanceActivities)
                {
                    var userName = await GetUserDisplayNameAsync(maint.CreatedBy, cancellationToken);
                    // Descriptions longer than 50 characters are cut to their first 50 and
                    // suffixed with ..., so a 120-character entry shows 50 characters plus the
                    // dots. A null description leaves only the item name followed by a colon and a
                    // space.
                    activities.Add(new RecentActivityDto
                    {
                        Id = maint.Id,
                        Title = "Maintenance log added",
                        Description = $"{maint.RollingStockName}: {(maint.Description?.Length > 50 ? maint.Description.Substring(0, 50) + "..." : maint.Description)}",
                        UserName = userName,
                        UserInitials = GetInitials(userName),
                        Timestamp = maint.CreatedAt,
                        TimeAgo = GetTimeAgo(maint.CreatedAt),
                        ActivityType = ActivityType.MaintenanceLogCreated,
                        Icon = "fas fa-wrench",
                        IconColor = "text-amber-400",
                        IconBg = "bg-amber-500/20",
                        Badge = "Maintenance",
                        BadgeClass = "badge-warning",
                        EntityUrl = $"/app/assets/{maint.InventoryItemId}"
                    });
                }
            }

            // Sort by timestamp and apply pagination
            return activities
                .OrderByDescending(a => a.Timestamp)
                .Skip(skip)
                .Take(take)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting recent activities for organization {OrganizationId}", organizationId);
            return new List<RecentActivityDto>();
        }
    }

    /// <summary>
    /// Counts the four kinds of rows created in the window, including documents. It returns one
    /// entry per kind sorted by count, largest first, and every kind stays in the list even at
    /// zero. Errors are logged and yield an empty list.
    /// </summary>
    public async Task<List<ActivityTypeBreakdownDto>> GetActivityBreakdownAsync(
        Guid organizationId,
        int days = 30,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var startDate = DateTime.UtcNow.AddDays(-days);

            var itemsCreated = await _context.RollingStocks
                .IgnoreQueryFilters()
                .Where(r => r.OrganizationId == organizationId && r.CreatedAt >= startDate && r.DeletedAt == null)
                .CountAsync(cancellationToken);

            var photosUploaded = await _context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && p.CreatedAt >= startDate && p.DeletedAt == null)
                .CountAsync(cancellationToken);

            var maintenanceLogs = await _context.MaintenanceRecords
                .IgnoreQueryFilters()
                .Where(mr => mr.OrganizationId == organizationId && mr.CreatedAt >= startDate && mr.DeletedAt == null)
                .CountAsync(cancellationToken);

            var documentUploads = await _context.Documents // Using Documents as proxy for document uploads
                .IgnoreQueryFilters()
                .Where(d => d.OrganizationId == organizationId && d.CreatedAt >= startDate && d.DeletedAt == null)
                .CountAsync(cancellationToken);

            var total = itemsCreated + photosUploaded + maintenanceLogs + documentUploads;
            // Raising a zero total to 1 makes every percentage come out 0, instead of the decimal
            // division throwing DivideByZeroException. Example: counts 3, 1, 0 and 0 give a total
            // of 4 and percentages 75, 25, 0 and 0.
            if (total == 0) total = 1; // Prevent division by zero

            return new List<ActivityTypeBreakdownDto>
            {
                new ActivityTypeBreakdownDto
                {
                    // Percentages are rounded to whole numbers with decimal Math.Round, which
                    // rounds halves to even. A share of 12.5 therefore becomes 12, and the four
                    // entries need not add up to exactly 100.
                    Type = "Inventory Updates",
                    Count = itemsCreated,
                    Percentage = Math.Round((decimal)itemsCreated / total * 100, 0),
                    Icon = "fas fa-train",
                    Color = "text-primary-400",
                    BarColor = "bg-brand-primary"
                },
                new ActivityTypeBreakdownDto
                {
                    Type = "Photo Uploads",
                    Count = photosUploaded,
                    Percentage = Math.Round((decimal)photosUploaded / total * 100, 0),
                    Icon = "fas fa-camera",
                    Color = "text-green-400",
                    BarColor = "bg-green-500"
                },
                new ActivityTypeBreakdownDto
                {
                    Type = "Maintenance Logs",
                    Count = maintenanceLogs,
                    Percentage = Math.Round((decimal)maintenanceLogs / total * 100, 0),
                    Icon = "fas fa-wrench",
                    Color = "text-amber-400",
                    BarColor = "bg-amber-500"
                },
                new ActivityTypeBreakdownDto
                {
                    Type = "Documents",
                    Count = documentUploads,
                    Percentage = Math.Round((decimal)documentUploads / total * 100, 0),
                    Icon = "fas fa-file",
                    Color = "text-purple-400",
                    BarColor = "bg-purple-500"
                }
            }.OrderByDescending(b => b.Count).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting activity breakdown for organization {OrganizationId}", organizationId);
            return new List<ActivityTypeBreakdownDto>();
        }
    }

    /// <summary>
    /// Ranks creators by the combined number of rolling stock, photo and maintenance rows they
    /// created in the window, and returns the top take users with name, role, initials and a
    /// gradient. Rows with a null CreatedBy are excluded in the database, so the dictionary keys
    /// are never null. Errors are logged and yield an empty list.
    /// </summary>
    public async Task<List<ActiveUserDto>> GetMostActiveUsersAsync(
        Guid organizationId,
        int days = 30,
        int take = 10,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var startDate = DateTime.UtcNow.AddDays(-days);

            // Get activity counts per user
            var userActivityCounts = new Dictionary<string, int>();

            // Items created by user
            var itemsCreated = await _context.RollingStocks
                .IgnoreQueryFilters()
                .Where(r => r.OrganizationId == organizationId && r.CreatedAt >= startDate && r.DeletedAt == null && r.CreatedBy != null)
                .GroupBy(r => r.CreatedBy)
                .Select(g => new { UserId = g.Key, Count = g.Count() })
                .ToListAsync(cancellationToken);

            foreach (var item in itemsCreated)
            {
                // Counts from each source are added into one per-user total, and GetValueOrDefault
                // supplies 0 the first time a user appears. A user with 2 items, 3 photos and 1
                // maintenance log ends at 6.
                userActivityCounts[item.UserId] = userActivityCounts.GetValueOrDefault(item.UserId) + item.Count;
            }

            // Photos uploaded by user
            var photosUploaded = await _context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && p.CreatedAt >= startDate && p.DeletedAt == null && p.CreatedBy != null)
                .GroupBy(p => p.CreatedBy)
                .Select(g => new { UserId = g.Key, Count = g.Count() })
                .ToListAsync(cancellationToken);

            foreach (var photo in photosUploaded)
            {
                userActivityCounts[photo.UserId] = userActivityCounts.GetValueOrDefault(photo.UserId) + photo.Count;
            }

            // Maintenance logs by user
            var maintenanceLogs = await _context.MaintenanceRecords
                .IgnoreQueryFilters()
                .Where(mr => mr.OrganizationId == organizationId && mr.CreatedAt >= startDate && mr.DeletedAt == null && mr.CreatedBy != null)
                .GroupBy(mr => mr.CreatedBy)
                .Select(g => new { UserId = g.Key, Count = g.Count() })
                .ToListAsync(cancellationToken);

            foreach (var log in maintenanceLogs)
            {
                userActivityCounts[log.UserId] = userActivityCounts.GetValueOrDefault(log.UserId) + log.Count;
            }

            // Get top users by activity count
            var topUserIds = userActivityCounts
                .OrderByDescending(kv => kv.Value)
                .Take(take)
                .Select(kv => kv.Key)
                .ToList();

            var users = new List<ActiveUserDto>();
            // colorIndex follows rank, so the top user always gets the first gradient, and ranks
            // past seven wrap around through the modulo. Users with equal totals have no set order
            // among themselves, since ties follow the dictionary's enumeration order.
            var colorIndex = 0;

            foreach (var userId in topUserIds)
            {
                var userName = await GetUserDisplayNameAsync(userId, cancellationToken);
                // The role lookup is limited to memberships in this organization. Each listed user
                // costs one name lookup and one role lookup.
                var role = await GetUserRoleAsync(userId, organizationId, cancellationToken);

                users.Add(new ActiveUserDto
                {
                    UserId = userId,
                    Name = userName,
                    Initials = GetInitials(userName),
                    AvatarGradient = AvatarGradients[colorIndex % AvatarGradients.Length],
                    Role = role,
                    ActivityCount = userActivityCounts[userId]
                });
                colorIndex++;
            }

            return users;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting most active users for organization {OrganizationId}", organizationId);
            return new List<ActiveUserDto>();
        }
    }

    /// <summary>
    /// Scores each non-deleted rolling stock item of the organization by the photos plus
    /// maintenance records created in the window, and returns the top take items. All items are
    /// loaded and combined in memory with three lookup dictionaries. Items with a score of zero
    /// therefore still fill the list when fewer items have activity. ViewCount and InteractionCount
    /// both carry that same sum.
    /// </summary>
    public async Task<List<PopularItemDto>> GetPopularItemsAsync(
        Guid organizationId,
        int days = 30,
        int take = 10,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // startDate limits only the photo and maintenance counts; the thumbnail lookup and the
            // item list ignore it, so an item keeps its primary thumbnail even with no activity in
            // the window. ToDictionaryAsync throws if a key repeats. Two primary photos on one
            // item therefore send the method to its catch, and it returns an empty list.
            var startDate = DateTime.UtcNow.AddDays(-days);

            // Get photo counts per rolling stock (acts as "interactions")
            var photoCounts = await _context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && 
                           p.CreatedAt >= startDate &&
                           p.DeletedAt == null &&
                           p.EntityType == nameof(RollingStock))
                .GroupBy(p => p.EntityId)
                .Select(g => new { RollingStockId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(g => g.RollingStockId, g => g.Count, cancellationToken);

            // Get maintenance log counts per rolling stock
            var maintenanceCounts = await _context.MaintenanceRecords
                .IgnoreQueryFilters()
                .Where(mr => mr.OrganizationId == organizationId && 
                            mr.CreatedAt >= startDate &&
                            mr.DeletedAt == null)
                .GroupBy(mr => mr.InventoryItemId)
                .Select(g => new { RollingStockId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(g => g.RollingStockId, g => g.Count, cancellationToken);

            // Get primary photos for thumbnails
            var primaryThumbnails = await _context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && 
                           p.DeletedAt == null &&
                           p.IsPrimary &&
                           p.EntityType == nameof(RollingStock))
                .Select(p => new { p.EntityId, p.ThumbnailUrl })
                .ToDictionaryAsync(p => p.EntityId, p => p.ThumbnailUrl, cancellationToken);

            // Combine to get most interacted items
            var itemStats = await _context.RollingStocks
                .IgnoreQueryFilters()
                .Where(r => r.OrganizationId == organizationId && r.DeletedAt == null)
                .Select(r => new
                {
                    r.Id,
                    r.Name,
                    r.RollingStockType
                })
                .ToListAsync(cancellationToken);

            // Example: an item with 3 photos and 2 maintenance logs scores 5 and ranks above one
            // with 4 photos and none. Missing dictionary entries count as 0, and a missing
            // thumbnail leaves ThumbnailUrl null. The sort is stable, so equal scores keep the
            // order the items were loaded in, which the query does not fix.
            return itemStats
                .Select(r => new
                {
                    r.Id,
                    r.Name,
                    r.RollingStockType,
                    PhotoCount = photoCounts.GetValueOrDefault(r.Id, 0),
                    MaintenanceCount = maintenanceCounts.GetValueOrDefault(r.Id, 0),
                    ThumbnailUrl = primaryThumbnails.GetValueOrDefault(r.Id)
                })
                .OrderByDescending(r => r.PhotoCount + r.MaintenanceCount)
                .Take(take)
                .Select(item => new PopularItemDto
                {
                    Id = item.Id,
                    Name = item.Name,
                    Category = item.RollingStockType.ToString(),
                    ViewCount = item.PhotoCount + item.MaintenanceCount, // Using photos + maintenance as proxy for views
                    InteractionCount = item.PhotoCount + item.MaintenanceCount,
                    Icon = GetIconForStockType(item.RollingStockType.ToString()),
                    Color = GetColorForStockType(item.RollingStockType.ToString()),
                    ThumbnailUrl = item.ThumbnailUrl
                })
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting popular items for organization {OrganizationId}", organizationId);
            return new List<PopularItemDto>();
        }
    }

    /// <summary>
    /// Counts rolling stock and photo creations in the window into a day-by-time-slot grid held in
    /// the returned DTO's Data array. Maintenance records and documents are not counted here.
    /// Errors are logged and an empty ActivityHeatmapDto is returned.
    /// </summary>
    public async Task<ActivityHeatmapDto> GetActivityHeatmapAsync(
        Guid organizationId,
        int days = 30,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var startDate = DateTime.UtcNow.AddDays(-days);
            var heatmap = new ActivityHeatmapDto();

            // Get activity timestamps for the period
            var itemTimestamps = await _context.RollingStocks
                .IgnoreQueryFilters()
                .Where(r => r.OrganizationId == organizationId && r.CreatedAt >= startDate && r.DeletedAt == null)
                .Select(r => r.CreatedAt)
                .ToListAsync(cancellationToken);

            var photoTimestamps = await _context.Photos
                .IgnoreQueryFilters()
                .Where(p => p.OrganizationId == organizationId && p.CreatedAt >= startDate && p.DeletedAt == null)
                .Select(p => p.CreatedAt)
                .ToListAsync(cancellationToken);

            // Combine all timestamps
            // Populate heatmap data
            foreach (var timestamp in itemTimestamps.Concat(photoTimestamps).ToList())
            {
                // DayOfWeek numbers Sunday as 0, so adding 6 and taking the remainder by 7 shifts
                // the week. Sunday gives (0 + 6) % 7 = 6, Monday gives 0 and Wednesday gives (3 +
                // 6) % 7 = 2.
                var dayOfWeek = ((int)timestamp.DayOfWeek + 6) % 7; // Convert to Monday = 0
                // Hours map to six slots: 6-8 is slot 0, 9-11 slot 1, 12-14 slot 2, 15-17 slot 3
                // and 18-20 slot 4. Both 21-23 and 0-5 fall into slot 5, so that slot spans the
                // night across midnight. The hour is taken from the timestamp as stored, the same
                // values the queries compare with the UTC start.
                var timeSlot = timestamp.Hour switch
                {
                    < 6 => 5,
                    < 9 => 0,
                    < 12 => 1,
                    < 15 => 2,
                    < 18 => 3,
                    < 21 => 4,
                    _ => 5
                };

                // Each timestamp adds one to its cell. Indices run from 0 to 6 for the day and 0
                // to 5 for the slot, so ActivityHeatmapDto has to allocate Data at least that
                // large.
                heatmap.Data[dayOfWeek, timeSlot]++;
            }

            return heatmap;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting activity heatmap for organization {OrganizationId}", organizationId);
            return new ActivityHeatmapDto();
        }
    }

    #region Helper Methods

    /// <summary>
    /// Resolves a creator id to a display name. It uses the full name when either the first or the
    /// last name is set, otherwise the part of the email before the at sign, otherwise Unknown
    /// User. Empty ids, ids that are not GUIDs, users not found and any exception all give Unknown
    /// User. With only a first name, the interpolated string gains a trailing space that Trim
    /// removes.
    /// </summary>
    private async Task<string> GetUserDisplayNameAsync(string userId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(userId))
            return "Unknown User";

        // Try to get from ApplicationUser
        try
        {
            // Users are keyed by Guid while CreatedBy is a string, so the id must parse before the
            // lookup can run.
            if (!Guid.TryParse(userId, out var userGuid))
                return "Unknown User";

            var user = await _context.Users
                .Where(u => u.Id == userGuid)
                .Select(u => new { u.FirstName, u.LastName, u.Email })
                .FirstOrDefaultAsync(cancellationToken);

            if (user == null)
                return "Unknown User";

            if (!string.IsNullOrEmpty(user.FirstName) || !string.IsNullOrEmpty(user.LastName))
                return $"{user.FirstName} {user.LastName}".Trim();

            // An empty email splits into one empty part, so the result is an empty string rather
            // than Unknown User, and GetInitials then turns it into ?.
            return user.Email?.Split('@')[0] ?? "Unknown User";
        }
        catch
        {
            return "Unknown User";
        }
    }

    /// <summary>
    /// Returns the role name from the user's non-deleted membership in the given organization. It
    /// returns Member when the id is not a GUID, no membership matches or the query fails. If
    /// several memberships match, only the first returned is used.
    /// </summary>
    private async Task<string> GetUserRoleAsync(string userId, Guid organizationId, CancellationToken cancellationToken)
    {
        try
        {
            if (!Guid.TryParse(userId, out var userGuid))
                return "Member";

            var membership = await _context.OrganizationMemberships
                .IgnoreQueryFilters()
                .Where(m => m.UserId == userGuid && 
                           m.OrganizationId == organizationId && 
                           m.DeletedAt == null)
                .Select(m => new { m.Role })
                .FirstOrDefaultAsync(cancellationToken);

            // Role is converted with ToString, giving the name of its value; a null membership
            // falls through to Member.
            return membership?.Role.ToString() ?? "Member";
        }
        catch
        {
            return "Member";
        }
    }

    /// <summary>
    /// Builds up to two uppercase initials. When there are at least two space-separated words it
    /// takes the first letters of the first and last words, so First Middle Last gives FL.
    /// Otherwise it takes the first two characters, so alice gives AL, and a one-character name is
    /// simply upper-cased. Blank names give ?.
    /// </summary>
    private static string GetInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "?";

        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
            return $"{parts[0][0]}{parts[^1][0]}".ToUpperInvariant();
        
        return name.Length >= 2 ? name[..2].ToUpperInvariant() : name.ToUpperInvariant();
    }

    /// <summary>
    /// Formats how long ago a timestamp was relative to UtcNow, truncated to whole units, with the
    /// singular form at exactly 1. For example, 45 seconds is just now, 90 minutes is 1 hour ago
    /// and 50 hours is 2 days ago. From 7 days on, the date itself is shown as abbreviated month,
    /// day and year. A future timestamp gives a negative difference and reads just now.
    /// </summary>
    private static string GetTimeAgo(DateTime timestamp)
    {
        var now = DateTime.UtcNow;
        var diff = now - timestamp;

        if (diff.TotalMinutes < 1)
            return "just now";
        if (diff.TotalMinutes < 60)
            return $"{(int)diff.TotalMinutes} minute{((int)diff.TotalMinutes == 1 ? "" : "s")} ago";
        if (diff.TotalHours < 24)
            return $"{(int)diff.TotalHours} hour{((int)diff.TotalHours == 1 ? "" : "s")} ago";
        if (diff.TotalDays < 7)
            return $"{(int)diff.TotalDays} day{((int)diff.TotalDays == 1 ? "" : "s")} ago";
        
        return timestamp.ToString("MMM d, yyyy");
    }

    /// <summary>
    /// Maps a lowercased stock type name to an icon class, accepting both the joined and the spaced
    /// spellings. Any name that matches none of them falls back to the train icon.
    /// </summary>
    private static string GetIconForStockType(string stockType)
    {
        return stockType.ToLower() switch
        {
            "locomotive" => "fas fa-train",
            "freightcar" or "freight car" => "fas fa-box",
            "passengercar" or "passenger car" => "fas fa-subway",
            "caboose" => "fas fa-warehouse",
            "mow" or "maintenance of way" => "fas fa-tools",
            _ => "fas fa-train"
        };
    }

    /// <summary>
    /// Uses the same matching as GetIconForStockType, with unmatched names falling back to gray
    /// text.
    /// </summary>
    private static string GetColorForStockType(string stockType)
    {
        return stockType.ToLower() switch
        {
            "locomotive" => "text-primary-400",
            "freightcar" or "freight car" => "text-green-400",
            "passengercar" or "passenger car" => "text-purple-400",
            "caboose" => "text-amber-400",
            "mow" or "maintenance of way" => "text-red-400",
            _ => "text-gray-400"
        };
    }

    #endregion
}
