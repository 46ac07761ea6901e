/*
 * Serves dashboard figures read from the tenant database: platform-wide totals and 24-hour
 * activity, per-organization counts and value, an hourly active-user trend, a wishlist preview and
 * count, recent listed items, and trending wishlist entries. Each public method opens its own
 * short-lived context from the factory, runs its queries one after another, and wraps the outcome
 * in a Result. Only the platform totals are cached, in memory under one fixed key for five
 * minutes; every other call queries the database. Most methods turn an exception into a logged
 * Failure, but the trend and wishlist-count methods return an empty list or zero as Success.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Dashboard;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Holds no per-request state besides the injected services, so concurrent callers share only the
/// memory cache entry.
/// </summary>
public class PlatformStatsService
{
    /// <summary>
    /// A context is created per call rather than injected, so methods can run concurrently without
    /// sharing one DbContext.
    /// </summary>
    private readonly IDbContextFactory<TenantDbContext> _contextFactory;
    private readonly IMemoryCache _cache;
    private readonly ILogger<PlatformStatsService> _logger;
    private const string PLATFORM_STATS_CACHE_KEY = "platform_stats";
    /// <summary>
    /// Absolute lifetime from the moment of Set; a cached snapshot can be up to five minutes behind
    /// the database.
    /// </summary>
    private static readonly TimeSpan CacheExpiration = TimeSpan.FromMinutes(5);

    public PlatformStatsService(
        IDbContextFactory<TenantDbContext> contextFactory,
        IMemoryCache cache,
        ILogger<PlatformStatsService> logger)
    {
        _contextFactory = contextFactory;
        _cache = cache;
        _logger = logger;
    }

    public async Task<Result<PlatformStatsDto>> GetPlatformStatsAsync()
    {
        try
        {
            // Try to get from cache
            if (_cache.TryGetValue(PLATFORM_STATS_CACHE_KEY, out PlatformStatsDto? cachedStats) && cachedStats != null)
            {
                // The cached DTO instance itself is returned, so every caller in the window gets
                // the same object.
                return Result<PlatformStatsDto>.Success(cachedStats);
            }

            // Callers that miss at the same moment each compute the figures, and the last Set
            // replaces the entry.
            var stats = await CalculatePlatformStatsAsync();
            _cache.Set(PLATFORM_STATS_CACHE_KEY, stats, CacheExpiration);
            return Result<PlatformStatsDto>.Success(stats);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve platform statistics");
            return Result<PlatformStatsDto>.Failure("Failed to load platform statistics");
        }
    }

    /// <summary>
    /// Every query filters by organizationId; userId appears only in the error log message.
    /// </summary>
    public async Task<Result<UserStatsDto>> GetUserStatsAsync(Guid userId, Guid organizationId)
    {
        try
        {
            // Disposed when the method returns, after all queries have finished.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Get current user's statistics
            var itemCount = await context.RollingStocks
                .Where(i => i.OrganizationId == organizationId)
                .CountAsync();

            var photoCount = await context.Photos
                .Where(p => p.OrganizationId == organizationId)
                .CountAsync();

            var activeListings = await context.MarketplaceListings
                .Where(l => l.OrganizationId == organizationId && l.Status == ListingStatus.Active)
                .CountAsync();

            // Calculate estimated value from items
            var estimatedValue = (await context.RollingStocks
                .Where(i => i.OrganizationId == organizationId)
                .SumAsync(i => i.CurrentValue) ?? 0);

            // Fixed subscription limit
            var subscriptionLimit = 100;

            // QuotaPercentage is items against the fixed limit of 100, truncated to an int: 37
            // items give 37, and 150 items give 150, since nothing caps it.
            var stats = new UserStatsDto
            {
                ItemCount = itemCount,
                PhotoCount = photoCount,
                ActiveListings = activeListings,
                EstimatedValue = estimatedValue,
                SubscriptionLimit = subscriptionLimit,
                QuotaPercentage = subscriptionLimit > 0 
                    ? (int)((itemCount * 100.0) / subscriptionLimit) 
                    : 0
            };

            return Result<UserStatsDto>.Success(stats);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve user statistics for user {UserId}", userId);
            return Result<UserStatsDto>.Failure("Failed to load your statistics");
        }
    }

    /// <summary>
    /// Counts distinct non-null users per UTC hour of day over the last 24 hours; hours with no
    /// requests produce no point.
    /// </summary>
    public async Task<Result<List<TrendDataPoint>>> GetActiveUsersTrendAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var last24Hours = DateTime.UtcNow.AddHours(-24);

            // The hour, label and distinct count are computed in the query; a group for hour 9
            // becomes Hour 9, Label "09:00".
            var trendData = await context.RequestMetrics
                .Where(r => r.Timestamp >= last24Hours && r.UserId != null)
                .GroupBy(r => r.Timestamp.Hour)
                .Select(g => new TrendDataPoint
                {
                    Hour = g.Key,
                    Label = $"{g.Key:D2}:00",
                    Value = g.Select(r => r.UserId).Distinct().Count()
                })
                .OrderBy(t => t.Hour)
                .ToListAsync();

            return Result<List<TrendDataPoint>>.Success(trendData);
        }
        catch (Exception ex)
        {
            // Errors still yield Success with an empty list, so the caller sees the same shape as
            // a quiet day.
            _logger.LogError(ex, "Failed to calculate active users trend");
            // Return empty list on error rather than failing
            return Result<List<TrendDataPoint>>.Success(new List<TrendDataPoint>());
        }
    }

    /// <summary>
    /// Runs on a cache miss only; issues its counts as separate sequential queries on one context,
    /// all measured against a single captured now.
    /// </summary>
    private async Task<PlatformStatsDto> CalculatePlatformStatsAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Capturing now once keeps the 15-minute, 24-hour and 48-hour windows consistent with each
        // other.
        var now = DateTime.UtcNow;
        var last24Hours = now.AddHours(-24);
        var last15Minutes = now.AddMinutes(-15);

        // Total Users
        var totalUsers = await context.Users.CountAsync();

        // Active Today (distinct users in last 24h)
        var activeToday = await context.RequestMetrics
            .Where(r => r.Timestamp >= last24Hours && r.UserId != null)
            .Select(r => r.UserId)
            .Distinct()
            .CountAsync();
        
        // Active Now (distinct users in last 15 mins)
        var activeNow = await context.RequestMetrics
            .Where(r => r.Timestamp >= last15Minutes && r.UserId != null)
            .Select(r => r.UserId)
            .Distinct()
            .CountAsync();

        // Total Items (Global count)
        var totalItems = await context.RollingStocks.LongCountAsync();

        // Photos Analyzed (Global count)
        var photosAnalyzed = await context.VisionAnalysisLogs
            .Select(v => v.PhotoId)
            .Distinct()
            .LongCountAsync();

        // Items Added Today
        var itemsToday = await context.RollingStocks
            .Where(i => i.CreatedAt >= last24Hours)
            .CountAsync();

        // AI Scans Performed Today
        var aiScansToday = await context.VisionAnalysisLogs
            .Where(v => v.CreatedAt >= last24Hours)
            .CountAsync();

        // Growth Percentage (comparing last 24h to previous 24h)
        var previous24Hours = now.AddHours(-48);
        // The previous window is [now-48h, now-24h), ending where the today window begins, so no
        // item is counted in both.
        var itemsPrevious24Hours = await context.RollingStocks
            .Where(i => i.CreatedAt >= previous24Hours && i.CreatedAt < last24Hours)
            .CountAsync();

        // With 30 items today and 20 in the previous window, growth is (30-20)*100/20 = 50.0; when
        // the previous window has none, growth is 0 rather than a division by zero.
        decimal growthPercentage = itemsPrevious24Hours > 0
            ? (itemsToday - itemsPrevious24Hours) * 100.0m / itemsPrevious24Hours
            : 0;

        // Total Wishlist Items (Global count)
        var totalWishlistItems = await context.WishlistItems.LongCountAsync();

        // Wishlist Items Added Today
        var wishlistItemsToday = await context.WishlistItems
            .Where(w => w.CreatedAt >= last24Hours)
            .CountAsync();

        // GrowthPercentage is rounded to one decimal place; the wishlist total is counted as a
        // long and narrowed to int here.
        return new PlatformStatsDto
        {
            TotalUsers = totalUsers,
            ActiveToday = activeToday,
            ActiveNow = activeNow,
            TotalItems = totalItems,
            PhotosAnalyzed = photosAnalyzed,
            ItemsToday = itemsToday,
            AiScansToday = aiScansToday,
            GrowthPercentage = Math.Round(growthPercentage, 1),
            TotalWishlistItems = (int)totalWishlistItems,
            WishlistItemsToday = wishlistItemsToday
        };
    }

    /// <summary>
    /// Returns up to take wishlist items of the organization, highest Priority first and newest
    /// first within a priority.
    /// </summary>
    public async Task<Result<List<WishlistItemDto>>> GetUserWishlistPreviewAsync(Guid userId, Guid organizationId, int take = 3)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Ordering and Take run in the query, so only the preview rows are loaded; a missing
            // manufacturer becomes an empty string.
            var items = await context.WishlistItems
                .Where(w => w.OrganizationId == organizationId)
                .OrderByDescending(w => w.Priority)
                .ThenByDescending(w => w.CreatedAt)
                .Take(take)
                .Select(w => new WishlistItemDto
                {
                    Id = w.Id,
                    Name = w.Name,
                    Manufacturer = w.Manufacturer ?? string.Empty,
                    RoadName = null, // WishlistItem does not have RoadName
                    ThumbnailUrl = w.PhotoUrl,
                    EstimatedPrice = w.EstimatedPrice,
                    Priority = (int)w.Priority,
                    AddedAt = w.CreatedAt
                })
                .ToListAsync();

            return Result<List<WishlistItemDto>>.Success(items);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve wishlist preview for user {UserId}", userId);
            return Result<List<WishlistItemDto>>.Failure("Failed to load wishlist");
        }
    }

    /// <summary>
    /// Counts all wishlist items of the organization regardless of status.
    /// </summary>
    public async Task<Result<int>> GetUserWishlistCountAsync(Guid userId, Guid organizationId)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var count = await context.WishlistItems
                .Where(w => w.OrganizationId == organizationId)
                .CountAsync();

            return Result<int>.Success(count);
        }
        catch (Exception ex)
        {
            // Errors are reported as Success with 0, so callers cannot tell a failure from an
            // empty wishlist.
            _logger.LogError(ex, "Failed to get wishlist count for user {UserId}", userId);
            // Return 0 on error rather than failing, to be nice to UI
            return Result<int>.Success(0);
        }
    }

    /// <summary>
    /// Loads the newest take rolling stocks that have at least one Active marketplace listing, then
    /// attaches each one's earliest photo in a second query.
    /// </summary>
    public async Task<Result<List<RecentItemDto>>> GetRecentItemsAsync(int take = 12)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // First get recent rolling stocks
            var recentStocks = await context.RollingStocks
                .Where(i => context.MarketplaceListings.Any(l => l.RollingStockId == i.Id && l.Status == ListingStatus.Active))
                .OrderByDescending(i => i.CreatedAt)
                .Take(take)
                .ToListAsync();

            // These ids restrict the photo query to the items just loaded; an empty list yields no
            // photos.
            var stockIds = recentStocks.Select(s => s.Id).ToList();

            // Then get their primary photos separately
            var photos = await context.Photos
                .Where(p => stockIds.Contains(p.EntityId) && p.EntityType == "RollingStock")
                .GroupBy(p => p.EntityId)
                .Select(g => g.OrderBy(p => p.CreatedAt).FirstOrDefault())
                .ToListAsync();

            // Grouping by EntityId leaves one photo per item, so ToDictionary sees no duplicate
            // keys; null group results are dropped first.
            var photoLookup = photos
                .Where(p => p != null)
                .ToDictionary(p => p!.EntityId, p => p!.ThumbnailUrl);

            // Items keep the CreatedAt order from the first query; a missing name shows as
            // "Untitled", the uploader is always "System", and items without a photo get a null
            // URL.
            var items = recentStocks.Select(i => new RecentItemDto
            {
                Id = i.Id,
                Name = i.Name ?? "Untitled",
                Manufacturer = i.Manufacturer ?? string.Empty,
                RoadName = i.RoadName,
                PrimaryPhotoUrl = photoLookup.ContainsKey(i.Id) ? photoLookup[i.Id] : null,
                AddedByUsername = "System",
                AddedByAvatarUrl = null,
                AddedAt = i.CreatedAt,
                Scale = i.Scale,
                OrganizationId = i.OrganizationId
            }).ToList();

            return Result<List<RecentItemDto>>.Success(items);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve recent items");
            return Result<List<RecentItemDto>>.Failure("Failed to load recent items");
        }
    }

    /// <summary>
    /// Ranks Active wishlist entries by how many share the same name, manufacturer and model
    /// number, returning at most take groups.
    /// </summary>
    public async Task<Result<List<TrendingWishlistItemDto>>> GetTrendingWishlistItemsAsync(int take = 5)
    {
        try
        {
            // Count, average estimated price and the earliest-created member of each group are
            // computed in the query; groups with equal counts have no defined order.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Group by item name/model to find most wished items
            var trending = await context.WishlistItems
                .Where(w => w.Status == WishlistStatus.Active)
                .GroupBy(w => new { w.Name, w.Manufacturer, w.ModelNumber })
                .Select(g => new
                {
                    g.Key.Name,
                    g.Key.Manufacturer,
                    g.Key.ModelNumber,
                    Count = g.Count(),
                    AvgPrice = g.Average(w => w.EstimatedPrice),
                    FirstItem = g.OrderBy(w => w.CreatedAt).First()
                })
                .OrderByDescending(x => x.Count)
                .Take(take)
                .ToListAsync();

            // Rank follows list position, so the first group is 1; the thumbnail comes from the
            // group's earliest-created item.
            var result = trending.Select((item, index) => new TrendingWishlistItemDto
            {
                Rank = index + 1,
                Name = item.Name,
                Manufacturer = item.Manufacturer ?? string.Empty,
                RoadName = null, // WishlistItem doesn't have a RoadName property
                CatalogNumber = item.ModelNumber,
                WishlistCount = item.Count,
                AveragePrice = item.AvgPrice,
                ThumbnailUrl = item.FirstItem.PhotoUrl
            }).ToList();

            return Result<List<TrendingWishlistItemDto>>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve trending wishlist items");
            return Result<List<TrendingWishlistItemDto>>.Failure("Failed to load trending items");
        }
    }
}
