namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// An X user profile with its public counts.
/// </summary>
public class XUserResponse
{
    public string Id { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? ProfileImageUrl { get; set; }
    public int FollowersCount { get; set; }
    public int FollowingCount { get; set; }
    public int PostCount { get; set; }
    public bool Verified { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// An X post with its public metrics.
/// </summary>
public class XPostResponse
{
    public string Id { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public string? AuthorId { get; set; }
    public string? AuthorUsername { get; set; }
    public DateTime CreatedAt { get; set; }
    public int LikeCount { get; set; }
    public int RetweetCount { get; set; }
    public int ReplyCount { get; set; }
    public int QuoteCount { get; set; }
    public int ImpressionCount { get; set; }
    public string? ConversationId { get; set; }
    public string? InReplyToUserId { get; set; }
}

/// <summary>
/// Engagement counts of one X post; EngagementRate is a percentage of impressions.
/// </summary>
public class XEngagementResponse
{
    public int Likes { get; set; }
    public int Retweets { get; set; }
    public int Replies { get; set; }
    public int Quotes { get; set; }
    public int Impressions { get; set; }
    public decimal EngagementRate { get; set; }
}

/// <summary>
/// An X Ads campaign to create; times must already be UTC.
/// </summary>
public class XCampaignRequest
{
    public string AccountId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string FundingInstrumentId { get; set; } = string.Empty;
    public decimal DailyBudget { get; set; }
    public decimal? TotalBudget { get; set; }
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public string Status { get; set; } = string.Empty;
}
