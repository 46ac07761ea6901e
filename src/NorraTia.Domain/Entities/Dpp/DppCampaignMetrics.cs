/*
 * Stores one snapshot of a campaign's performance for a date range, optionally for a single
 * platform. It holds core counts, derived rates, engagement figures and video completion figures.
 * Create stamps RecordedAt with the current UTC time, while the range dates come from the caller.
 * SetCoreMetrics is the only place the rate fields are computed, so they stay zero until it is
 * called.
 */
using System.ComponentModel.DataAnnotations;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

public class DppCampaignMetrics : BaseEntity
{
    public Guid CampaignId { get; private set; }
    public virtual DppCampaign Campaign { get; private set; } = null!;

    public DppPlatform? Platform { get; private set; }
    public DateTime RecordedAt { get; private set; }
    public DateTime DateRangeStart { get; private set; }
    public DateTime DateRangeEnd { get; private set; }

    public long Impressions { get; private set; }
    public long Reach { get; private set; }
    public long Clicks { get; private set; }
    public decimal Spend { get; private set; }
    public int Conversions { get; private set; }
    public decimal Ctr { get; private set; }
    public decimal Cpc { get; private set; }
    public decimal Cpm { get; private set; }
    public decimal Cpa { get; private set; }
    public decimal ConversionRate { get; private set; }

    public int Likes { get; private set; }
    public int Comments { get; private set; }
    public int Shares { get; private set; }

    public int VideoViews { get; private set; }
    public int VideoViews25Percent { get; private set; }
    public int VideoViews50Percent { get; private set; }
    public int VideoViews75Percent { get; private set; }
    public int VideoViews100Percent { get; private set; }

    public string? AdditionalMetricsJson { get; private set; }

    public DppCampaignMetrics() { }

    public static DppCampaignMetrics Create(
        Guid campaignId,
        DppPlatform? platform,
        DateTime dateRangeStart,
        DateTime dateRangeEnd)
    {
        return new DppCampaignMetrics
        {
            CampaignId = campaignId,
            Platform = platform,
            RecordedAt = DateTime.UtcNow,
            DateRangeStart = dateRangeStart,
            DateRangeEnd = dateRangeEnd,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void SetCoreMetrics(
        long impressions,
        long reach,
        long clicks,
        decimal spend,
        int conversions)
    {
        Impressions = impressions;
        Reach = reach;
        Clicks = clicks;
        Spend = spend;
        Conversions = conversions;

        // Each rate comes from the arguments and is guarded against zero. With 2000 impressions,
        // 50 clicks, spend 100 and 5 conversions: Ctr is 2.5 percent, Cpc 2, Cpm 50 per thousand
        // impressions, Cpa 20 and ConversionRate 10 percent. Any rate whose divisor is zero is
        // stored as 0. Casting to decimal before dividing keeps the percentages from being
        // truncated to whole numbers.
        Ctr = impressions > 0 ? (decimal)clicks / impressions * 100 : 0;
        Cpc = clicks > 0 ? spend / clicks : 0;
        Cpm = impressions > 0 ? spend / impressions * 1000 : 0;
        Cpa = conversions > 0 ? spend / conversions : 0;
        ConversionRate = clicks > 0 ? (decimal)conversions / clicks * 100 : 0;

        UpdatedAt = DateTime.UtcNow;
    }

    public void SetEngagementMetrics(int likes, int comments, int shares)
    {
        Likes = likes;
        Comments = comments;
        Shares = shares;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only the total view count is required; quartile counts default to 0 when not supplied.
    /// </summary>
    public void SetVideoMetrics(int views, int views25 = 0, int views50 = 0, int views75 = 0, int views100 = 0)
    {
        VideoViews = views;
        VideoViews25Percent = views25;
        VideoViews50Percent = views50;
        VideoViews75Percent = views75;
        VideoViews100Percent = views100;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces any earlier extra metrics string as a whole.
    /// </summary>
    public void SetAdditionalMetrics(string metricsJson)
    {
        AdditionalMetricsJson = metricsJson;
        UpdatedAt = DateTime.UtcNow;
    }
}
