using NorraTia.Application.Interfaces.Dpp;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A Google Ads campaign.
/// </summary>
public class GoogleCampaignResponse
{
    public string ResourceName { get; set; } = string.Empty;
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string AdvertisingChannelType { get; set; } = string.Empty;
}

/// <summary>
/// A Google Ads ad group to create or update; CpcBidMicros is in currency units.
/// </summary>
public class GoogleAdGroupRequest
{
    public string CampaignResourceName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public decimal? CpcBidMicros { get; set; }
}

/// <summary>
/// A Google Ads ad group.
/// </summary>
public class GoogleAdGroupResponse
{
    public string ResourceName { get; set; } = string.Empty;
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// A Google Ads ad.
/// </summary>
public class GoogleAdResponse
{
    public string ResourceName { get; set; } = string.Empty;
    public long Id { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}

/// <summary>
/// A Google Ads audience (user list).
/// </summary>
public class GoogleAudienceResponse
{
    public string ResourceName { get; set; } = string.Empty;
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string MembershipStatus { get; set; } = string.Empty;
    public long SizeForDisplay { get; set; }
    public long SizeForSearch { get; set; }
}

/// <summary>
/// Summed Google Ads metrics; Cost and AverageCpc are in currency units.
/// </summary>
public class GoogleMetricsResponse
{
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public decimal Cost { get; set; }
    public decimal Ctr { get; set; }
    public decimal AverageCpc { get; set; }
    public int Conversions { get; set; }
    public int VideoViews { get; set; }
}

/// <summary>
/// A Performance Max asset group. Only the name, URLs, paths and status are sent when it is
/// created.
/// </summary>
public class GoogleAssetGroupRequest
{
    public string CampaignResourceName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FinalUrl { get; set; } = string.Empty;
    public string? MobileFinalUrl { get; set; }
    public string? DisplayUrlPath1 { get; set; }
    public string? DisplayUrlPath2 { get; set; }
    public string Status { get; set; } = string.Empty;
    public List<string>? Headlines { get; set; }
    public List<string>? Descriptions { get; set; }
    public List<string>? MarketingImageAssets { get; set; }
    public List<string>? SquareMarketingImageAssets { get; set; }
    public List<string>? PortraitMarketingImageAssets { get; set; }
    public List<string>? LogoAssets { get; set; }
    public List<string>? VideoAssets { get; set; }
    public string? BusinessName { get; set; }
    public string? CallToActionSelection { get; set; }
}

/// <summary>
/// A Performance Max campaign; DailyBudget is in currency units.
/// </summary>
public class GooglePerformanceMaxRequest
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal DailyBudget { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public bool FinalUrlExpansionOptOut { get; set; }
    public GoogleAssetGroupRequest? InitialAssetGroup { get; set; }
}

/// <summary>
/// A Shopping campaign linked to a Merchant Center account.
/// </summary>
public class GoogleShoppingCampaignRequest
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal DailyBudget { get; set; }
    public string MerchantId { get; set; } = string.Empty;
    public string SalesCountry { get; set; } = string.Empty;
    public int CampaignPriority { get; set; }
    public bool EnableLocalInventoryAds { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

/// <summary>
/// A Demand Gen campaign with an optional first asset group.
/// </summary>
public class GoogleDemandGenCampaignRequest
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal DailyBudget { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public GoogleDemandGenAssetGroup? InitialAssetGroup { get; set; }
}

/// <summary>
/// The assets of a Demand Gen campaign's first asset group.
/// </summary>
public class GoogleDemandGenAssetGroup
{
    public string Name { get; set; } = string.Empty;
    public string FinalUrl { get; set; } = string.Empty;
    public string? MobileFinalUrl { get; set; }
    public string Status { get; set; } = string.Empty;
    public List<string>? Headlines { get; set; }
    public List<string>? Descriptions { get; set; }
    public List<string>? MarketingImages { get; set; }
    public List<string>? SquareMarketingImages { get; set; }
    public List<string>? PortraitMarketingImages { get; set; }
    public List<string>? LogoAssets { get; set; }
    public List<string>? VideoAssets { get; set; }
    public string? BusinessName { get; set; }
    public string? CallToAction { get; set; }
}

/// <summary>
/// Keywords to forecast over a date range; DailyBudget is in currency units.
/// </summary>
public class GoogleKeywordForecastRequest
{
    public List<string> Keywords { get; set; } = new();
    public decimal DailyBudget { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public List<string>? GeoTargetConstants { get; set; }
}

/// <summary>
/// A video to upload or update on YouTube.
/// </summary>
public class YouTubeVideoRequest
{
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public List<string>? Tags { get; set; }
    public string? CategoryId { get; set; }
    public string PrivacyStatus { get; set; } = string.Empty;
    public bool MadeForKids { get; set; }
    public DateTime? PublishAt { get; set; }
}

/// <summary>
/// A YouTube video with its counts.
/// </summary>
public class YouTubeVideoResponse
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string PrivacyStatus { get; set; } = string.Empty;
    public DateTime? PublishedAt { get; set; }
    public string? ThumbnailUrl { get; set; }
    public long ViewCount { get; set; }
    public long LikeCount { get; set; }
    public long CommentCount { get; set; }
}

/// <summary>
/// The connected YouTube channel.
/// </summary>
public class YouTubeChannelResponse
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string CustomUrl { get; set; } = string.Empty;
    public DateTime? PublishedAt { get; set; }
    public string Country { get; set; } = string.Empty;
    public long SubscriberCount { get; set; }
    public long VideoCount { get; set; }
    public long ViewCount { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? BannerUrl { get; set; }
}

/// <summary>
/// YouTube channel analytics over a date range, in total and per day.
/// </summary>
public class YouTubeAnalyticsResponse
{
    public long Views { get; set; }
    public long EstimatedMinutesWatched { get; set; }
    public long SubscribersGained { get; set; }
    public long SubscribersLost { get; set; }
    public long Likes { get; set; }
    public long Dislikes { get; set; }
    public long Comments { get; set; }
    public long Shares { get; set; }
    public double AverageViewDuration { get; set; }
    public List<YouTubeDailyMetric> DailyMetrics { get; set; } = new();
}
