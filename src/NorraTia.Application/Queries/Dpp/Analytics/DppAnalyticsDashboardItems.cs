/*
 * Plain data holders for the Dpp analytics dashboard, with no logic of their own: one summary of
 * totals, then per-campaign, per-post, per-platform and per-day rows, and collaborator outreach
 * totals. Every figure, including each rate and percentage, is whatever the caller assigns,
 * because nothing here computes or checks values.
 */
namespace NorraTia.Application.Queries.Dpp.Analytics;

/// <summary>
/// Headline totals of the analytics dashboard; rates are percentages.
/// </summary>
public class DppAnalyticsSummary
{
    /// <summary>
    /// Money is decimal, while ad counts are long so that large impression and click totals have
    /// room beyond the int range.
    /// </summary>
    public decimal TotalAdSpend { get; set; }
    public long TotalAdImpressions { get; set; }
    public long TotalAdClicks { get; set; }
    public long TotalConversions { get; set; }
    public decimal AverageClickThroughRate { get; set; }
    public decimal AverageCostPerClick { get; set; }
    public decimal ReturnOnAdSpend { get; set; }
    /// <summary>
    /// Post, asset and email counts are int, unlike the long ad and social counts.
    /// </summary>
    public int TotalPostsPublished { get; set; }
    public long TotalSocialImpressions { get; set; }
    public long TotalEngagements { get; set; }
    public decimal EngagementRate { get; set; }
    public int TotalAssetsCreated { get; set; }
    public int AiGeneratedAssets { get; set; }
    public int TotalEmailsSent { get; set; }
    public int TotalEmailsOpened { get; set; }
    public decimal EmailOpenRate { get; set; }
}

/// <summary>
/// One campaign's totals in the date range.
/// </summary>
public class DppCampaignPerformance
{
    public Guid CampaignId { get; set; }
    /// <summary>
    /// String properties start as empty strings, so a new instance never holds null for name or
    /// status until one is assigned.
    /// </summary>
    public string CampaignName { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public decimal Spend { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public long Conversions { get; set; }
    public decimal ClickThroughRate { get; set; }
    public decimal CostPerClick { get; set; }
    public decimal ReturnOnAdSpend { get; set; }
}

/// <summary>
/// One published post's engagement across its platforms.
/// </summary>
public class DppSocialPostPerformance
{
    public Guid PostId { get; set; }
    public string ContentPreview { get; set; } = string.Empty;
    public DateTime PublishedAt { get; set; }
    /// <summary>
    /// Starts as an empty list, so a post with no platforms can be enumerated without a null check.
    /// </summary>
    public List<string> Platforms { get; set; } = new();
    public long Impressions { get; set; }
    public int Likes { get; set; }
    public int Comments { get; set; }
    public int Shares { get; set; }
    public decimal EngagementRate { get; set; }
}

/// <summary>
/// One platform's share of the range's ad impressions.
/// </summary>
public class DppPlatformBreakdown
{
    public string Platform { get; set; } = string.Empty;
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public long Engagements { get; set; }
    public decimal Spend { get; set; }
    /// <summary>
    /// Nothing here makes the rows' percentages add up to 100.
    /// </summary>
    public decimal PercentageOfTotal { get; set; }
}

/// <summary>
/// One day's ad totals and published posts.
/// </summary>
public class DppDailyMetrics
{
    /// <summary>
    /// DateTime also carries a time of day, and this class does not truncate it to a date.
    /// </summary>
    public DateTime Date { get; set; }
    public decimal Spend { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public long Engagements { get; set; }
    public int PostsPublished { get; set; }
}

/// <summary>
/// Collaborator outreach totals of the tenant.
/// </summary>
public class DppCollaboratorStats
{
    public int TotalCollaborators { get; set; }
    public int ActiveOutreachCampaigns { get; set; }
    public int ContactsInProgress { get; set; }
    public int CompletedSequences { get; set; }
    /// <summary>
    /// Stored as decimal, and no range is enforced here.
    /// </summary>
    public decimal AverageResponseRate { get; set; }
}
