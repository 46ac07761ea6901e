using NorraTia.Application.Interfaces.Dpp;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// A Reddit Ads campaign to create or update; TotalBudget is in currency units.
/// </summary>
public class RedditCampaignRequest
{
    public string Name { get; set; } = string.Empty;
    public string Objective { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal? TotalBudget { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
}

/// <summary>
/// A Reddit Ads campaign.
/// </summary>
public class RedditCampaignResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal DailyBudget { get; set; }
}

/// <summary>
/// A Reddit ad group to create; Bid is in currency units.
/// </summary>
public class RedditAdGroupRequest
{
    public string CampaignId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal Bid { get; set; }
    public RedditTargeting? Targeting { get; set; }
}

/// <summary>
/// A Reddit ad group.
/// </summary>
public class RedditAdGroupResponse
{
    public string Id { get; set; } = string.Empty;
    public string CampaignId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}

/// <summary>
/// A Reddit promoted post ad.
/// </summary>
public class RedditAdRequest
{
    public string AdGroupId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string? Body { get; set; }
    public string? ClickUrl { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? VideoUrl { get; set; }
}

/// <summary>
/// A Reddit ad.
/// </summary>
public class RedditAdResponse
{
    public string Id { get; set; } = string.Empty;
    public string AdGroupId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? ThumbnailUrl { get; set; }
}

/// <summary>
/// A Reddit carousel ad.
/// </summary>
public class RedditCarouselAdRequest
{
    public string AdGroupId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string? CallToAction { get; set; }
    public List<RedditCarouselCard> Cards { get; set; } = new();
}

/// <summary>
/// A Reddit conversation (comment-thread) ad.
/// </summary>
public class RedditConversationAdRequest
{
    public string AdGroupId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string? Body { get; set; }
    public string? ClickUrl { get; set; }
    public string? ThumbnailUrl { get; set; }
}

/// <summary>
/// A subreddit offered for targeting.
/// </summary>
public class RedditCommunity
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int Subscribers { get; set; }
    public string? IconUrl { get; set; }
}

/// <summary>
/// An interest offered for targeting.
/// </summary>
public class RedditInterest
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
}

/// <summary>
/// Summed Reddit Ads metrics; Ctr is a percentage, Ecpm per thousand impressions.
/// </summary>
public class RedditMetricsResponse
{
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public decimal Spend { get; set; }
    public int Conversions { get; set; }
    public long VideoViews { get; set; }
    public decimal Ctr { get; set; }
    public decimal Ecpm { get; set; }
}

/// <summary>
/// An organic post to submit to a subreddit.
/// </summary>
public class RedditPostRequest
{
    public string Subreddit { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string? Text { get; set; }
    public string? Url { get; set; }
    public string? FlairId { get; set; }
    public bool Nsfw { get; set; }
    public bool Spoiler { get; set; }
}

/// <summary>
/// A Reddit post; UpvoteRatio is a percentage.
/// </summary>
public class RedditPostResponse
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Subreddit { get; set; } = string.Empty;
    public string? Url { get; set; }
    public int Score { get; set; }
    public int UpvoteRatio { get; set; }
    public int NumComments { get; set; }
    public DateTime CreatedUtc { get; set; }
}
