namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A video to publish to TikTok from a URL.
/// </summary>
public class TikTokVideoRequest
{
    public string VideoUrl { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string PrivacyLevel { get; set; } = string.Empty;
    public bool DisableComment { get; set; }
    public bool DisableDuet { get; set; }
    public bool DisableStitch { get; set; }
    public long? VideoCoverTimestampMs { get; set; }
}

/// <summary>
/// A TikTok video with its counts.
/// </summary>
public class TikTokVideoResponse
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? CoverImageUrl { get; set; }
    public string? ShareUrl { get; set; }
    public DateTime CreatedAt { get; set; }
    public long ViewCount { get; set; }
    public long LikeCount { get; set; }
    public long CommentCount { get; set; }
    public long ShareCount { get; set; }
}

/// <summary>
/// The connected TikTok creator's profile.
/// </summary>
public class TikTokCreatorInfoResponse
{
    public string OpenId { get; set; } = string.Empty;
    public string UnionId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public long FollowerCount { get; set; }
    public long FollowingCount { get; set; }
    public long LikesCount { get; set; }
    public long VideoCount { get; set; }
    public bool IsVerified { get; set; }
}

/// <summary>
/// A TikTok Ads campaign.
/// </summary>
public class TikTokCampaignResponse
{
    public string CampaignId { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public string ObjectiveType { get; set; } = string.Empty;
    public string OperationStatus { get; set; } = string.Empty;
    public decimal Budget { get; set; }
}

/// <summary>
/// Summed TikTok Ads metrics; Ctr is a percentage, Cpm per thousand impressions.
/// </summary>
public class TikTokAnalyticsResponse
{
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public decimal Spend { get; set; }
    public long Conversions { get; set; }
    public long VideoViews { get; set; }
    public long Reach { get; set; }
    public decimal Ctr { get; set; }
    public decimal Cpc { get; set; }
    public decimal Cpm { get; set; }
}
