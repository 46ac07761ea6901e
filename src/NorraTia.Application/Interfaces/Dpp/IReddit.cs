/*
 * Plain data classes carry a listing promotion request with its targeting lists, an internal
 * metrics query and the aggregated totals it returns, and Reddit targeting, metrics query and
 * carousel card shapes. Only two members compute anything. Both derive from counts stored on the
 * same object, so they reflect whatever values those counts hold when read.
 */
using NorraTia.Application.DTOs.Dpp;

namespace NorraTia.Application.Interfaces.Dpp;

public class PromotionRequest
{
    public Guid ListingId { get; set; }
    public decimal Budget { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string PromotionType { get; set; } = "Featured";
    /// <summary>
    /// The null! initializer only silences the nullable warning; the property is null until a
    /// caller assigns it.
    /// </summary>
    public PromotionTargeting Targeting { get; set; } = null!;
}

public class PromotionTargeting
{
    /// <summary>
    /// Each list starts as null despite its non-nullable type, so it must be assigned before use.
    /// </summary>
    public List<string> Categories { get; set; } = null!;
    public List<string> Eras { get; set; } = null!;
    public List<string> Scales { get; set; } = null!;
    public List<string> Regions { get; set; } = null!;
}

public class InternalMetricsRequest
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public List<string>? MetricTypes { get; set; }
    public string Granularity { get; set; } = "Day";
}

public class InternalMetricsResponse
{
    public int TotalPosts { get; set; }
    public int TotalViews { get; set; }
    public int TotalLikes { get; set; }
    public int TotalComments { get; set; }
    public int TotalShares { get; set; }
    public decimal EngagementRate { get; set; }
    public decimal AverageViewsPerPost { get; set; }
    public decimal AverageLikesPerPost { get; set; }
    public int TotalListings { get; set; }
    public int TotalListingViews { get; set; }
    public int TotalInquiries { get; set; }
    public int TotalSales { get; set; }
    public decimal TotalRevenue { get; set; }
    public int ActivePromotions { get; set; }
    public decimal PromotionSpend { get; set; }
    public int PromotionImpressions { get; set; }
    public int PromotionClicks { get; set; }
    /// <summary>
    /// Clicks are cast to decimal before dividing so the ratio is not truncated to zero. For
    /// example, 25 clicks over 1000 impressions gives 2.5, and zero impressions gives 0 instead of
    /// a division error.
    /// </summary>
    public decimal PromotionCtr => PromotionImpressions > 0
        ? (decimal)PromotionClicks / PromotionImpressions * 100
        : 0;
    public int TotalFollowers { get; set; }
    public int NewFollowers { get; set; }
    public int UnfollowedCount { get; set; }
    /// <summary>
    /// This can be negative: 10 new and 14 unfollowed yields -4.
    /// </summary>
    public int NetFollowerGrowth => NewFollowers - UnfollowedCount;
}

public class RedditTargeting
{
    public List<string>? GeoLocations { get; set; }
    public List<string>? Interests { get; set; }
    public List<string>? Communities { get; set; }
    public List<string>? DeviceTypes { get; set; }
    public string? ExpansionEnabled { get; set; }
}

public class RedditMetricsRequest
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string Granularity { get; set; } = "DAY";
}

public class RedditCarouselCard
{
    public string Headline { get; set; } = string.Empty;
    public string ClickUrl { get; set; } = string.Empty;
    public string? ThumbnailUrl { get; set; }
    public string? VideoUrl { get; set; }
    public string? Body { get; set; }
}
