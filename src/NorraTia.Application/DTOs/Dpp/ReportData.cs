/*
 * Carries a report's numbers in four shapes: one set of totals, one row per platform, one row per
 * campaign, and one row per date for a time series. The classes only hold values and compute
 * nothing. Derived figures such as click-through rate and cost per click must be filled in to
 * match the counts by whatever code builds them.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Dpp;

/// <summary>
/// Totals at the head of a generated report.
/// </summary>
public class ReportSummaryData
{
    public decimal TotalSpend { get; set; }
    /// <summary>
    /// Counts are long, which leaves room for totals beyond int's limit of about 2.1 billion.
    /// </summary>
    public long TotalImpressions { get; set; }
    public long TotalClicks { get; set; }
    public long TotalConversions { get; set; }
    /// <summary>
    /// The rate is stored, not derived, so changing TotalClicks or TotalImpressions afterwards
    /// leaves it unchanged.
    /// </summary>
    public decimal ClickThroughRate { get; set; }
    public decimal CostPerClick { get; set; }
    public int TotalPostsPublished { get; set; }
    public long TotalEngagement { get; set; }
    public long TotalReach { get; set; }
    public decimal EngagementRate { get; set; }
}

/// <summary>
/// One platform's row in a report.
/// </summary>
public class ReportPlatformData
{
    public DppPlatform Platform { get; set; }
    public decimal Spend { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public long Conversions { get; set; }
    public decimal ClickThroughRate { get; set; }
    public int PostsPublished { get; set; }
    public long Engagement { get; set; }
    public long Reach { get; set; }
}

/// <summary>
/// One campaign's row in a report.
/// </summary>
public class ReportCampaignData
{
    /// <summary>
    /// CampaignId is a Guid, unlike the string ids on the ad-platform campaign classes.
    /// </summary>
    public Guid CampaignId { get; set; }
    public string CampaignName { get; set; } = string.Empty;
    public DppPlatform Platform { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal Spend { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public long Conversions { get; set; }
    public decimal ClickThroughRate { get; set; }
    public decimal CostPerClick { get; set; }
}

/// <summary>
/// One day's figures in a report's time series.
/// </summary>
public class ReportTimeSeriesData
{
    public DateTime Date { get; set; }
    public decimal Spend { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    public long Conversions { get; set; }
    public long Engagement { get; set; }
    public long Reach { get; set; }
}
