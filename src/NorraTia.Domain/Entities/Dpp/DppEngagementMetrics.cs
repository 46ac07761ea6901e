/*
 * Accumulates engagement totals for one bucket (organization, platform, day of week and hour of
 * day) and turns them into a confidence-weighted score. Create fixes the bucket; each
 * AddEngagement call counts one post, adds its figures to the running totals and recomputes the
 * average rate from those totals. GetEngagementScore scales that rate by the number of posts
 * counted, reaching full weight at ten.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Tracks engagement patterns for optimal posting times.
/// </summary>
public class DppEngagementMetrics : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization? Organization { get; private set; }

    public DppPlatform Platform { get; private set; }
    /// <summary>
    /// DayOfWeek and HourOfDay are stored as given; no range is checked here.
    /// </summary>
    public byte DayOfWeek { get; private set; }
    public byte HourOfDay { get; private set; }

    public int PostCount { get; private set; }
    public long TotalImpressions { get; private set; }
    public long TotalEngagements { get; private set; }
    public long TotalReach { get; private set; }
    public long TotalClicks { get; private set; }
    public decimal AvgEngagementRate { get; private set; }
    public DateTime LastUpdated { get; private set; }

    public DppEngagementMetrics()
    {
    }

    public static DppEngagementMetrics Create(
        Guid organizationId,
        DppPlatform platform,
        byte dayOfWeek,
        byte hourOfDay)
    {
        return new DppEngagementMetrics
        {
            OrganizationId = organizationId,
            Platform = platform,
            DayOfWeek = dayOfWeek,
            HourOfDay = hourOfDay,
            LastUpdated = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void AddEngagement(long impressions, long engagements, long reach, long clicks)
    {
        PostCount++;
        TotalImpressions += impressions;
        TotalEngagements += engagements;
        TotalReach += reach;
        TotalClicks += clicks;

        // Recalculate average
        if (TotalImpressions > 0)
        {
            // The rate is total engagements over total impressions, not a mean of per-post rates:
            // posts of 10/100 and 18/900 give 28/1000 = 0.028. While impressions are still zero,
            // the previous rate (initially 0) is kept.
            AvgEngagementRate = (decimal)TotalEngagements / TotalImpressions;
        }

        LastUpdated = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public decimal GetEngagementScore()
    {
        // Weighted score based on data confidence
        if (PostCount == 0) return 0;

        // More posts = more confidence in the score
        return AvgEngagementRate * Math.Min(PostCount, 10) / 10m;
    }
}
