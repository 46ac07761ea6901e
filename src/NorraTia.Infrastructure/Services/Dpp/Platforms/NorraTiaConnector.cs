/*
 * Stores and reads an organization's internal community posts and marketplace promotions, and
 * builds engagement metrics from them, all through raw SQL on the tenant database context. Write
 * methods create a Guid and a UTC timestamp in code, then insert or update rows. Read methods
 * parse string ids back to Guids, load rows into private query result classes and copy them into
 * response DTOs through two static mapping helpers. Posts are soft deleted through a DeletedAt
 * column, which the post readers and the content metrics filter out. The injected context and
 * logger are the only shared state, so the methods need no call order.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp.Platforms;

/// <summary>
/// Connector for NorraTia internal content management and marketplace promotion.
/// Manages internal community posts and marketplace promotions.
/// </summary>
public class NorraTiaConnector : INorraTiaConnector
{
    /// <summary>
    /// Only the context's Database facade is used, with no tracked entities or SaveChanges, so each
    /// statement runs against the database as soon as it is awaited.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly ILogger<NorraTiaConnector> _logger;

    public NorraTiaConnector(
        TenantDbContext dbContext,
        ILogger<NorraTiaConnector> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Create a community post in the organization's internal social feed.
    /// Posts are stored in DppSocialPosts.
    /// </summary>
    public async Task<string> CreateCommunityPostAsync(
        Guid organizationId,
        CommunityPostRequest request,
        CancellationToken ct = default)
    {
        // The id is made in code rather than by the database, so the tag rows can reference it and
        // it can be returned without reading the row back.
        var postId = Guid.NewGuid();
        // A single timestamp fills CreatedAt and UpdatedAt on the post and CreatedAt on every tag,
        // so all rows written by one call carry the same time.
        var now = DateTime.UtcNow;

        // Status is derived: IsDraft wins over everything, otherwise a schedule time makes it
        // Scheduled, otherwise Published. Category defaults to General when null. DBNull is passed
        // because a null argument cannot be typed as a SQL parameter.
        await _dbContext.Database.ExecuteSqlRawAsync(@"
            INSERT INTO DppSocialPosts (Id, OrganizationId, Title, Content, Category, Status, ScheduledAt, AllowComments, CreatedAt, UpdatedAt)
            VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}, {9})",
            postId, organizationId, request.Title, request.Content,
            request.Category ?? "General", request.IsDraft ? "Draft" : (request.ScheduledAt.HasValue ? "Scheduled" : "Published"),
            request.ScheduledAt ?? (object)DBNull.Value, request.AllowComments, now, now);

        // Insert tags if provided
        if (request.Tags?.Count > 0)
        {
            // Each tag becomes its own INSERT and the list is not deduplicated, so a list holding
            // the same tag twice issues two inserts.
            foreach (var tag in request.Tags)
            {
                // EF Core binds the {0}-style placeholders as SQL parameters rather than
                // formatting the values into the statement text.
                await _dbContext.Database.ExecuteSqlRawAsync(@"
                    INSERT INTO DppSocialPostTags (PostId, Tag, CreatedAt)
                    VALUES ({0}, {1}, {2})",
                    postId, tag, now);
            }
        }

        _logger.LogInformation("Created internal community post {PostId} for organization {OrganizationId}",
            postId, organizationId);

        // The Guid's default hyphenated string is returned, and Guid.Parse in the other methods
        // accepts it.
        return postId.ToString();
    }

    /// <summary>
    /// Update an existing community post.
    /// </summary>
    public async Task UpdateCommunityPostAsync(
        string postId,
        CommunityPostRequest request,
        CancellationToken ct = default)
    {
        // Guid.Parse throws FormatException for a malformed id before any database work.
        var postGuid = Guid.Parse(postId);
        // Only UpdatedAt gets the new time; CreatedAt keeps the value written at insert.
        var now = DateTime.UtcNow;

        // Applies the same status and category rules as creation. Tags are not touched, and no row
        // is required to match, so an unknown id completes without error.
        await _dbContext.Database.ExecuteSqlRawAsync(@"
            UPDATE DppSocialPosts
            SET Title = {0}, Content = {1}, Category = {2},
                Status = {3}, ScheduledAt = {4}, AllowComments = {5}, UpdatedAt = {6}
            WHERE Id = {7}",
            request.Title, request.Content, request.Category ?? "General",
            request.IsDraft ? "Draft" : (request.ScheduledAt.HasValue ? "Scheduled" : "Published"),
            request.ScheduledAt ?? (object)DBNull.Value, request.AllowComments, now, postGuid);

        _logger.LogInformation("Updated internal community post {PostId}", postId);
    }

    /// <summary>
    /// Delete a community post.
    /// </summary>
    public async Task DeleteCommunityPostAsync(string postId, CancellationToken ct = default)
    {
        // A malformed id throws FormatException here, before the database is reached.
        var postGuid = Guid.Parse(postId);
        // The row stays in the table with its time stored in DeletedAt; its tags are left in
        // place, UpdatedAt is unchanged, and deleting again overwrites the earlier DeletedAt.
        var now = DateTime.UtcNow;

        // Soft delete
        await _dbContext.Database.ExecuteSqlRawAsync(@"
            UPDATE DppSocialPosts
            SET DeletedAt = {0}
            WHERE Id = {1}",
            now, postGuid);

        _logger.LogInformation("Deleted internal community post {PostId}", postId);
    }

    /// <summary>
    /// Get a specific community post by ID.
    /// </summary>
    public async Task<CommunityPostResponse> GetCommunityPostAsync(
        string postId,
        CancellationToken ct = default)
    {
        // The string id must be in a format Guid.Parse accepts, such as the one returned by
        // CreateCommunityPostAsync.
        var postGuid = Guid.Parse(postId);

        // Counts are computed per post with correlated subqueries; only comments ignore
        // soft-deleted rows.
        var post = await _dbContext.Database
            .SqlQueryRaw<CommunityPostQueryResult>(@"
            SELECT p.Id, p.OrganizationId, p.Title, p.Content, p.Category, p.Status,
                   p.PublishedAt, p.ScheduledAt, p.CreatedAt, p.UpdatedAt,
                   (SELECT COUNT(*) FROM DppSocialPostViews WHERE PostId = p.Id) as ViewCount,
                   (SELECT COUNT(*) FROM DppSocialPostLikes WHERE PostId = p.Id) as LikeCount,
                   (SELECT COUNT(*) FROM DppSocialPostComments WHERE PostId = p.Id AND DeletedAt IS NULL) as CommentCount,
                   (SELECT COUNT(*) FROM DppSocialPostShares WHERE PostId = p.Id) as ShareCount
            FROM DppSocialPosts p
            WHERE p.Id = {0} AND p.DeletedAt IS NULL", postGuid)
            .FirstOrDefaultAsync(ct);

        // A missing or soft-deleted post throws InvalidOperationException rather than returning
        // null.
        if (post == null)
        {
            throw new InvalidOperationException($"Post {postId} not found");
        }

        return MapToCommunityPostResponse(post);
    }

    /// <summary>
    /// Get all community posts for an organization.
    /// </summary>
    public async Task<List<CommunityPostResponse>> GetCommunityPostsAsync(
        Guid organizationId,
        int limit = 50,
        CancellationToken ct = default)
    {
        // TOP takes the limit as a parameter, and with ORDER BY CreatedAt DESC the newest posts
        // come first, so the default of 50 returns the 50 most recently created posts that are not
        // soft deleted. An organization without posts gets an empty list.
        var posts = await _dbContext.Database
            .SqlQueryRaw<CommunityPostQueryResult>(@"
            SELECT TOP({0}) p.Id, p.OrganizationId, p.Title, p.Content, p.Category, p.Status,
                   p.PublishedAt, p.ScheduledAt, p.CreatedAt, p.UpdatedAt,
                   (SELECT COUNT(*) FROM DppSocialPostViews WHERE PostId = p.Id) as ViewCount,
                   (SELECT COUNT(*) FROM DppSocialPostLikes WHERE PostId = p.Id) as LikeCount,
                   (SELECT COUNT(*) FROM DppSocialPostComments WHERE PostId = p.Id AND DeletedAt IS NULL) as CommentCount,
                   (SELECT COUNT(*) FROM DppSocialPostShares WHERE PostId = p.Id) as ShareCount
            FROM DppSocialPosts p
            WHERE p.OrganizationId = {1} AND p.DeletedAt IS NULL
            ORDER BY p.CreatedAt DESC", limit, organizationId)
            .ToListAsync(ct);

        // Each row goes through the same mapper as the single-post read, so both methods return
        // the same shape.
        return posts.Select(MapToCommunityPostResponse).ToList();
    }

    /// <summary>
    /// Promote a marketplace listing (create a promotion campaign).
    /// </summary>
    public async Task<string> PromoteListingAsync(
        Guid listingId,
        PromotionRequest request,
        CancellationToken ct = default)
    {
        // As with posts, the id is made in code and returned as a string.
        var promotionId = Guid.NewGuid();
        var now = DateTime.UtcNow;

        // Every new promotion starts as Active whatever its StartDate; Spent, Impressions, Clicks
        // and Conversions are not written here.
        await _dbContext.Database.ExecuteSqlRawAsync(@"
            INSERT INTO DppMarketplacePromotions (Id, ListingId, PromotionType, Budget, StartDate, EndDate, Status, CreatedAt, UpdatedAt)
            VALUES ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8})",
            promotionId, listingId, request.PromotionType, request.Budget, request.StartDate,
            request.EndDate, "Active", now, now);

        _logger.LogInformation("Created promotion {PromotionId} for listing {ListingId}",
            promotionId, listingId);

        // Callers pass this string back to GetPromotionAsync and CancelPromotionAsync, which parse
        // it with Guid.Parse.
        return promotionId.ToString();
    }

    /// <summary>
    /// Get promotion details by ID.
    /// </summary>
    public async Task<PromotionResponse> GetPromotionAsync(
        string promotionId,
        CancellationToken ct = default)
    {
        // A malformed id throws FormatException before the query runs.
        var promotionGuid = Guid.Parse(promotionId);

        // Neither status nor dates are filtered, so cancelled and ended promotions are returned as
        // well.
        var promotion = await _dbContext.Database
            .SqlQueryRaw<PromotionQueryResult>(@"
            SELECT p.Id, p.ListingId, p.PromotionType, p.Status, p.Budget, p.Spent,
                   p.StartDate, p.EndDate, p.Impressions, p.Clicks, p.Conversions
            FROM DppMarketplacePromotions p
            WHERE p.Id = {0}", promotionGuid)
            .FirstOrDefaultAsync(ct);

        // A missing id throws InvalidOperationException instead of returning null.
        if (promotion == null)
        {
            throw new InvalidOperationException($"Promotion {promotionId} not found");
        }

        return MapToPromotionResponse(promotion);
    }

    /// <summary>
    /// Cancel an active promotion.
    /// </summary>
    public async Task CancelPromotionAsync(string promotionId, CancellationToken ct = default)
    {
        // A malformed id throws FormatException before the update runs.
        var promotionGuid = Guid.Parse(promotionId);
        var now = DateTime.UtcNow;

        // The status is overwritten whatever it was before, and no row is required to match.
        await _dbContext.Database.ExecuteSqlRawAsync(@"
            UPDATE DppMarketplacePromotions
            SET Status = 'Cancelled', UpdatedAt = {0}
            WHERE Id = {1}",
            now, promotionGuid);

        _logger.LogInformation("Cancelled promotion {PromotionId}", promotionId);
    }

    /// <summary>
    /// Get the active, not yet ended promotions for an organization.
    /// </summary>
    public async Task<List<PromotionResponse>> GetActivePromotionsAsync(
        Guid organizationId,
        CancellationToken ct = default)
    {
        // The UTC time is taken once and compared with EndDate, so a promotion whose EndDate is
        // now or earlier is left out. StartDate is not checked, so an Active promotion that has
        // not started yet is included.
        var now = DateTime.UtcNow;

        // The organization is reached only through the listing join, so a promotion whose listing
        // row is absent is not returned.
        var promotions = await _dbContext.Database
            .SqlQueryRaw<PromotionQueryResult>(@"
            SELECT p.Id, p.ListingId, p.PromotionType, p.Status, p.Budget, p.Spent,
                   p.StartDate, p.EndDate, p.Impressions, p.Clicks, p.Conversions
            FROM DppMarketplacePromotions p
            INNER JOIN MarketplaceListings ml ON p.ListingId = ml.Id
            WHERE ml.OrganizationId = {0} AND p.Status = 'Active' AND p.EndDate > {1}
            ORDER BY p.CreatedAt DESC", organizationId, now)
            .ToListAsync(ct);

        // Rows are mapped with the same helper as GetPromotionAsync.
        return promotions.Select(MapToPromotionResponse).ToList();
    }

    /// <summary>
    /// Get internal metrics for content and marketplace for a date range.
    /// </summary>
    public async Task<InternalMetricsResponse> GetMetricsAsync(
        Guid organizationId,
        InternalMetricsRequest request,
        CancellationToken ct = default)
    {
        // Every section is filled only if its query returns a row; otherwise its fields keep their
        // defaults.
        var metrics = new InternalMetricsResponse();

        // Get community content metrics
        var contentMetrics = await _dbContext.Database
            .SqlQueryRaw<ContentMetricsQueryResult>(@"
            SELECT
                COUNT(*) as TotalPosts,
                ISNULL(SUM(ViewCount), 0) as TotalViews,
                ISNULL(SUM(LikeCount), 0) as TotalLikes,
                ISNULL(SUM(CommentCount), 0) as TotalComments,
                ISNULL(SUM(ShareCount), 0) as TotalShares
            FROM (
                SELECT p.Id,
                    (SELECT COUNT(*) FROM DppSocialPostViews WHERE PostId = p.Id AND CreatedAt BETWEEN {1} AND {2}) as ViewCount,
                    (SELECT COUNT(*) FROM DppSocialPostLikes WHERE PostId = p.Id AND CreatedAt BETWEEN {1} AND {2}) as LikeCount,
                    (SELECT COUNT(*) FROM DppSocialPostComments WHERE PostId = p.Id AND CreatedAt BETWEEN {1} AND {2} AND DeletedAt IS NULL) as CommentCount,
                    (SELECT COUNT(*) FROM DppSocialPostShares WHERE PostId = p.Id AND CreatedAt BETWEEN {1} AND {2}) as ShareCount
                FROM DppSocialPosts p
                WHERE p.OrganizationId = {0} AND p.DeletedAt IS NULL AND p.CreatedAt BETWEEN {1} AND {2}
            ) as PostStats", organizationId, request.StartDate, request.EndDate)
            .FirstOrDefaultAsync(ct);

        // Only posts created inside the range count, and for each only the views, likes, comments
        // and shares also created inside it; BETWEEN includes both ends. A post created before
        // StartDate adds nothing even if it was viewed inside the range. ISNULL turns the sums
        // over zero posts into 0.
        if (contentMetrics != null)
        {
            metrics.TotalPosts = contentMetrics.TotalPosts;
            metrics.TotalViews = contentMetrics.TotalViews;
            metrics.TotalLikes = contentMetrics.TotalLikes;
            metrics.TotalComments = contentMetrics.TotalComments;
            metrics.TotalShares = contentMetrics.TotalShares;

            // Averages are left at their defaults when there are no posts, which avoids division
            // by zero. Example: 4 posts with 200 views gives AverageViewsPerPost 50.
            if (metrics.TotalPosts > 0)
            {
                // The cast to decimal keeps the fraction: 7 views over 2 posts gives 3.5, not the
                // integer 3.
                metrics.AverageViewsPerPost = (decimal)metrics.TotalViews / metrics.TotalPosts;
                metrics.AverageLikesPerPost = (decimal)metrics.TotalLikes / metrics.TotalPosts;

                // EngagementRate is likes plus comments plus shares as a percentage of views.
                // Example: 10 likes, 5 comments and 5 shares on 400 views gives 5. It can exceed
                // 100 when interactions outnumber recorded views.
                var totalEngagement = metrics.TotalLikes + metrics.TotalComments + metrics.TotalShares;
                // With posts but no views the rate is set to 0, which avoids dividing by zero.
                metrics.EngagementRate = metrics.TotalViews > 0
                    ? ((decimal)totalEngagement / metrics.TotalViews) * 100
                    : 0;
            }
        }

        // Get marketplace metrics
        var marketplaceMetrics = await _dbContext.Database
            .SqlQueryRaw<MarketplaceMetricsQueryResult>(@"
            SELECT
                COUNT(DISTINCT ml.Id) as TotalListings,
                ISNULL(SUM(v.ViewCount), 0) as TotalListingViews,
                ISNULL(SUM(i.InquiryCount), 0) as TotalInquiries,
                ISNULL(SUM(s.SaleCount), 0) as TotalSales,
                ISNULL(SUM(s.Revenue), 0) as TotalRevenue
            FROM MarketplaceListings ml
            LEFT JOIN (SELECT ListingId, COUNT(*) as ViewCount FROM MarketplaceListingViews WHERE CreatedAt BETWEEN {1} AND {2} GROUP BY ListingId) v ON ml.Id = v.ListingId
            LEFT JOIN (SELECT ListingId, COUNT(*) as InquiryCount FROM MarketplaceInquiries WHERE CreatedAt BETWEEN {1} AND {2} GROUP BY ListingId) i ON ml.Id = i.ListingId
            LEFT JOIN (SELECT ListingId, COUNT(*) as SaleCount, SUM(Amount) as Revenue FROM MarketplaceSales WHERE CreatedAt BETWEEN {1} AND {2} GROUP BY ListingId) s ON ml.Id = s.ListingId
            WHERE ml.OrganizationId = {0} AND ml.DeletedAt IS NULL", organizationId, request.StartDate, request.EndDate)
            .FirstOrDefaultAsync(ct);

        // Each LEFT JOIN is grouped by ListingId before joining, so every listing meets at most
        // one row per source. A listing with 3 views and 2 inquiries adds 3 and 2, not 6 joined
        // rows. Listings with no activity in the range still count toward TotalListings with zero
        // sums, and listing creation time is not filtered.
        if (marketplaceMetrics != null)
        {
            metrics.TotalListings = marketplaceMetrics.TotalListings;
            metrics.TotalListingViews = marketplaceMetrics.TotalListingViews;
            metrics.TotalInquiries = marketplaceMetrics.TotalInquiries;
            metrics.TotalSales = marketplaceMetrics.TotalSales;
            metrics.TotalRevenue = marketplaceMetrics.TotalRevenue;
        }

        // Get promotion metrics
        var promotionMetrics = await _dbContext.Database
            .SqlQueryRaw<PromotionMetricsQueryResult>(@"
            SELECT
                COUNT(CASE WHEN Status = 'Active' THEN 1 END) as ActivePromotions,
                ISNULL(SUM(Spent), 0) as PromotionSpend,
                ISNULL(SUM(Impressions), 0) as PromotionImpressions,
                ISNULL(SUM(Clicks), 0) as PromotionClicks
            FROM DppMarketplacePromotions p
            INNER JOIN MarketplaceListings ml ON p.ListingId = ml.Id
            WHERE ml.OrganizationId = {0} AND p.StartDate <= {2} AND p.EndDate >= {1}", organizationId, request.StartDate, request.EndDate)
            .FirstOrDefaultAsync(ct);

        // Promotions count when their period overlaps the range: StartDate no later than the
        // request's end and EndDate no earlier than its start. One running from day 5 to day 20
        // overlaps a request for days 1 to 10. ActivePromotions counts only Active rows among
        // them. Spend, impressions and clicks sum the stored totals of every overlapping
        // promotion, whatever its status.
        if (promotionMetrics != null)
        {
            metrics.ActivePromotions = promotionMetrics.ActivePromotions;
            metrics.PromotionSpend = promotionMetrics.PromotionSpend;
            metrics.PromotionImpressions = promotionMetrics.PromotionImpressions;
            metrics.PromotionClicks = promotionMetrics.PromotionClicks;
        }

        // Get follower metrics
        var followerMetrics = await _dbContext.Database
            .SqlQueryRaw<FollowerMetricsQueryResult>(@"
            SELECT
                (SELECT COUNT(*) FROM Followers WHERE FollowedOrganizationId = {0} AND UnfollowedAt IS NULL) as TotalFollowers,
                (SELECT COUNT(*) FROM Followers WHERE FollowedOrganizationId = {0} AND CreatedAt BETWEEN {1} AND {2}) as NewFollowers,
                (SELECT COUNT(*) FROM Followers WHERE FollowedOrganizationId = {0} AND UnfollowedAt BETWEEN {1} AND {2}) as UnfollowedCount", organizationId, request.StartDate, request.EndDate)
            .FirstOrDefaultAsync(ct);

        // TotalFollowers counts current followers regardless of the range. NewFollowers counts
        // follows created in the range, even those later ended. UnfollowedCount counts unfollows
        // in the range. Someone who follows and unfollows inside the range counts in NewFollowers
        // and UnfollowedCount but not in TotalFollowers.
        if (followerMetrics != null)
        {
            metrics.TotalFollowers = followerMetrics.TotalFollowers;
            metrics.NewFollowers = followerMetrics.NewFollowers;
            metrics.UnfollowedCount = followerMetrics.UnfollowedCount;
        }

        // An object is returned even when every query came back empty; its unset fields keep their
        // defaults.
        return metrics;
    }

    /// <summary>
    /// Get daily aggregated metrics for time-series visualization.
    /// </summary>
    public async Task<List<InternalMetricsSnapshot>> GetMetricsHistoryAsync(
        Guid organizationId,
        DateTime startDate,
        DateTime endDate,
        CancellationToken ct = default)
    {
        // The recursive CTE emits one row per calendar day, starting at the date part of startDate
        // and adding a day while the current date is earlier than endDate. Each column counts
        // events whose CreatedAt falls on that day after casting to DATE, so days without activity
        // show 0 instead of being absent. MAXRECURSION 366 caps the added days; a range that needs
        // more makes SQL Server stop the query with an error. Views and likes here do not filter
        // soft-deleted posts, while comments do filter soft-deleted comments. Columns map to
        // InternalMetricsSnapshot by name.
        return await _dbContext.Database
            .SqlQueryRaw<InternalMetricsSnapshot>(@"
            WITH DateSeries AS (
                SELECT CAST({1} AS DATE) as Date
                UNION ALL
                SELECT DATEADD(day, 1, Date)
                FROM DateSeries
                WHERE Date < {2}
            )
            SELECT
                ds.Date,
                ISNULL((SELECT COUNT(*) FROM DppSocialPostViews pv
                        INNER JOIN DppSocialPosts p ON pv.PostId = p.Id
                        WHERE p.OrganizationId = {0} AND CAST(pv.CreatedAt AS DATE) = ds.Date), 0) as Views,
                ISNULL((SELECT COUNT(*) FROM DppSocialPostLikes pl
                        INNER JOIN DppSocialPosts p ON pl.PostId = p.Id
                        WHERE p.OrganizationId = {0} AND CAST(pl.CreatedAt AS DATE) = ds.Date), 0) as Likes,
                ISNULL((SELECT COUNT(*) FROM DppSocialPostComments pc
                        INNER JOIN DppSocialPosts p ON pc.PostId = p.Id
                        WHERE p.OrganizationId = {0} AND CAST(pc.CreatedAt AS DATE) = ds.Date AND pc.DeletedAt IS NULL), 0) as Comments,
                ISNULL((SELECT COUNT(*) FROM Followers
                        WHERE FollowedOrganizationId = {0} AND CAST(CreatedAt AS DATE) = ds.Date), 0) as NewFollowers,
                ISNULL((SELECT COUNT(*) FROM MarketplaceListingViews mlv
                        INNER JOIN MarketplaceListings ml ON mlv.ListingId = ml.Id
                        WHERE ml.OrganizationId = {0} AND CAST(mlv.CreatedAt AS DATE) = ds.Date), 0) as ListingViews,
                ISNULL((SELECT COUNT(*) FROM MarketplaceInquiries mi
                        INNER JOIN MarketplaceListings ml ON mi.ListingId = ml.Id
                        WHERE ml.OrganizationId = {0} AND CAST(mi.CreatedAt AS DATE) = ds.Date), 0) as Inquiries
            FROM DateSeries ds
            ORDER BY ds.Date
            OPTION (MAXRECURSION 366)", organizationId, startDate, endDate)
            .ToListAsync(ct);
    }

    // Helper methods

    private static CommunityPostResponse MapToCommunityPostResponse(CommunityPostQueryResult result)
    {
        // Id is returned as a string, matching the string ids the public methods accept.
        return new CommunityPostResponse
        {
            Id = result.Id.ToString(),
            OrganizationId = result.OrganizationId,
            Title = result.Title,
            Content = result.Content,
            Category = result.Category,
            Status = result.Status,
            PublishedAt = result.PublishedAt,
            ScheduledAt = result.ScheduledAt,
            ViewCount = result.ViewCount,
            LikeCount = result.LikeCount,
            CommentCount = result.CommentCount,
            ShareCount = result.ShareCount,
            CreatedAt = result.CreatedAt,
            UpdatedAt = result.UpdatedAt
        };
    }

    /// <summary>
    /// Fields are copied one to one. Only Id is turned into a string; ListingId stays a Guid.
    /// </summary>
    private static PromotionResponse MapToPromotionResponse(PromotionQueryResult result)
    {
        return new PromotionResponse
        {
            Id = result.Id.ToString(),
            ListingId = result.ListingId,
            PromotionType = result.PromotionType,
            Status = result.Status,
            Budget = result.Budget,
            Spent = result.Spent,
            StartDate = result.StartDate,
            EndDate = result.EndDate,
            Impressions = result.Impressions,
            Clicks = result.Clicks,
            Conversions = result.Conversions
        };
    }

    // Query result classes

    private class CommunityPostQueryResult
    {
        /// <summary>
        /// SqlQueryRaw maps columns to properties by name, so these names must match the SELECT
        /// column names and aliases in the post queries.
        /// </summary>
        public Guid Id { get; set; }
        public Guid OrganizationId { get; set; }
        public string Title { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        /// <summary>
        /// Category is nullable, so a NULL column reads as null instead of failing.
        /// </summary>
        public string? Category { get; set; }
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// No write method here sets PublishedAt, so posts created through this class read back
        /// with it null.
        /// </summary>
        public DateTime? PublishedAt { get; set; }
        public DateTime? ScheduledAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        /// <summary>
        /// The four counts come from COUNT(*) subqueries, which SQL Server returns as int.
        /// </summary>
        public int ViewCount { get; set; }
        public int LikeCount { get; set; }
        public int CommentCount { get; set; }
        public int ShareCount { get; set; }
    }

    private class PromotionQueryResult
    {
        /// <summary>
        /// Column names in both promotion queries must match these properties, since mapping is by
        /// name.
        /// </summary>
        public Guid Id { get; set; }
        public Guid ListingId { get; set; }
        public string PromotionType { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        /// <summary>
        /// Budget and Spent are decimal so money values keep their exact scale.
        /// </summary>
        public decimal Budget { get; set; }
        public decimal Spent { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Impressions, Clicks and Conversions are not written by PromoteListingAsync, so they only
        /// hold what the table provides for new rows.
        /// </summary>
        public int Impressions { get; set; }
        public int Clicks { get; set; }
        public int Conversions { get; set; }
    }

    private class ContentMetricsQueryResult
    {
        /// <summary>
        /// These match the aliases in the outer aggregate of the content query; a single row comes
        /// back even when no posts match.
        /// </summary>
        public int TotalPosts { get; set; }
        public int TotalViews { get; set; }
        public int TotalLikes { get; set; }
        public int TotalComments { get; set; }
        public int TotalShares { get; set; }
    }

    private class MarketplaceMetricsQueryResult
    {
        /// <summary>
        /// TotalListings uses COUNT(DISTINCT) on listing ids, so each listing counts once.
        /// </summary>
        public int TotalListings { get; set; }
        public int TotalListingViews { get; set; }
        public int TotalInquiries { get; set; }
        public int TotalSales { get; set; }
        /// <summary>
        /// Revenue is decimal because it sums sale amounts, while the other totals are counts.
        /// </summary>
        public decimal TotalRevenue { get; set; }
    }

    private class PromotionMetricsQueryResult
    {
        /// <summary>
        /// ActivePromotions counts only Active rows; the remaining fields sum over all overlapping
        /// promotions.
        /// </summary>
        public int ActivePromotions { get; set; }
        public decimal PromotionSpend { get; set; }
        public int PromotionImpressions { get; set; }
        public int PromotionClicks { get; set; }
    }

    private class FollowerMetricsQueryResult
    {
        /// <summary>
        /// Each property receives one scalar subquery from the follower query, matched by alias.
        /// </summary>
        public int TotalFollowers { get; set; }
        public int NewFollowers { get; set; }
        public int UnfollowedCount { get; set; }
    }
}
