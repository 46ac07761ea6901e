/*
 * Ranks weekday-and-hour posting slots per organization and platform from stored engagement
 * buckets, and updates those buckets as engagement is reported. RecordEngagementAsync maps a post
 * time to a (weekday, hour) bucket, creating it on first use, and saves it. GetBestTimesAsync
 * reads the highest-rated buckets. When an organization has no buckets for a platform, it
 * substitutes a fixed per-platform table with zero scores. GetBestTimeAsync and
 * GetAllPlatformBestTimesAsync both build on GetBestTimesAsync.
 */
using NorraTia.Application.DTOs.Dpp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp;

/// <summary>
/// Service for determining optimal posting times based on engagement metrics.
/// </summary>
public class DppBestTimeService : IDppBestTimeService
{
    /// <summary>
    /// Every query against this context filters buckets by organization and platform before
    /// anything else.
    /// </summary>
    private readonly TenantDbContext _context;
    private readonly ILogger<DppBestTimeService> _logger;

    public DppBestTimeService(
        TenantDbContext context,
        ILogger<DppBestTimeService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Asks for a single ranked slot. If that list comes back empty, it returns Tuesday at 10:00
    /// with zero score, post count and rate, so callers get a value rather than null.
    /// </summary>
    public async Task<BestTimeRecommendation> GetBestTimeAsync(
        Guid organizationId,
        DppPlatform platform,
        CancellationToken cancellationToken = default)
    {
        var bestTimes = await GetBestTimesAsync(organizationId, platform, 1, cancellationToken);
        return bestTimes.FirstOrDefault() ?? new BestTimeRecommendation
        {
            DayOfWeek = DayOfWeek.Tuesday,
            HourOfDay = 10,
            EngagementScore = 0,
            PostCount = 0,
            AvgEngagementRate = 0
        };
    }

    public async Task<List<BestTimeRecommendation>> GetBestTimesAsync(
        Guid organizationId,
        DppPlatform platform,
        int count = 5,
        CancellationToken cancellationToken = default)
    {
        // The ranking key is the bucket's average engagement rate, with post count breaking ties,
        // so a slot at 5% from 40 posts outranks one at 5% from 3 posts. Take(count) runs inside
        // the query, so only the top rows are loaded.
        var metrics = await _context.DppEngagementMetrics
            .Where(m => m.OrganizationId == organizationId && m.Platform == platform)
            .OrderByDescending(m => m.AvgEngagementRate)
            .ThenByDescending(m => m.PostCount)
            .Take(count)
            .ToListAsync(cancellationToken);

        // If no metrics, return default recommendations based on industry best practices
        if (!metrics.Any())
        {
            // The returned entries carry zero score, count and rate, which distinguishes them from
            // measured slots.
            return GetDefaultRecommendations(platform, count);
        }

        // The stored byte day converts back to System.DayOfWeek because RecordEngagementAsync
        // stores it with the same numbering, Sunday as 0 through Saturday as 6.
        return metrics.Select(m => new BestTimeRecommendation
        {
            DayOfWeek = (System.DayOfWeek)m.DayOfWeek,
            HourOfDay = m.HourOfDay,
            EngagementScore = m.GetEngagementScore(),
            PostCount = m.PostCount,
            AvgEngagementRate = m.AvgEngagementRate
        }).ToList();
    }

    public async Task RecordEngagementAsync(
        Guid organizationId,
        DppPlatform platform,
        DateTime postedAt,
        long impressions,
        long engagements,
        long reach,
        long clicks,
        CancellationToken cancellationToken = default)
    {
        // The bucket comes straight from postedAt as passed, with no time-zone conversion, so a
        // post at Wednesday 14:37 lands in day 3, hour 14. Callers must therefore supply times in
        // the zone they want slots reported in.
        var dayOfWeek = (byte)postedAt.DayOfWeek;
        var hourOfDay = (byte)postedAt.Hour;

        var metric = await _context.DppEngagementMetrics
            .FirstOrDefaultAsync(m =>
                m.OrganizationId == organizationId &&
                m.Platform == platform &&
                m.DayOfWeek == dayOfWeek &&
                m.HourOfDay == hourOfDay,
                cancellationToken);

        // The first engagement for a slot creates and tracks a new bucket; later engagements reuse
        // the row found above.
        if (metric == null)
        {
            metric = DppEngagementMetrics.Create(organizationId, platform, dayOfWeek, hourOfDay);
            _context.DppEngagementMetrics.Add(metric);
        }

        // The counts are handed to the bucket before saving, so the rate logged below reflects
        // this call.
        metric.AddEngagement(impressions, engagements, reach, clicks);

        // One save persists either the newly added bucket or the changes to the existing one.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogDebug(
            "Recorded engagement for {Platform} at {Day} {Hour}:00 - Rate: {Rate:P2}",
            platform, (DayOfWeek)dayOfWeek, hourOfDay, metric.AvgEngagementRate);
    }

    public async Task<Dictionary<DppPlatform, List<BestTimeRecommendation>>> GetAllPlatformBestTimesAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        var result = new Dictionary<DppPlatform, List<BestTimeRecommendation>>();

        // Only these five platforms are queried, each for its top three slots, so any other
        // platform value is absent from the result. The awaits run one after another because a
        // single DbContext does not support concurrent queries.
        foreach (var platform in new[] { DppPlatform.Instagram, DppPlatform.Facebook, DppPlatform.LinkedIn, DppPlatform.TikTok, DppPlatform.YouTube })
        {
            result[platform] = await GetBestTimesAsync(organizationId, platform, 3, cancellationToken);
        }

        return result;
    }

    /// <summary>
    /// Returns default recommendations based on industry best practices.
    /// </summary>
    private static List<BestTimeRecommendation> GetDefaultRecommendations(DppPlatform platform, int count)
    {
        // Industry best practices for engagement on each platform
        var defaults = platform switch
        {
            DppPlatform.Instagram => new[]
            {
                (DayOfWeek.Wednesday, 11), // 11 AM Wednesday
                (DayOfWeek.Tuesday, 10),   // 10 AM Tuesday
                (DayOfWeek.Thursday, 14),  // 2 PM Thursday
                (DayOfWeek.Friday, 10),    // 10 AM Friday
                (DayOfWeek.Monday, 9)      // 9 AM Monday
            },
            DppPlatform.Facebook => new[]
            {
                (DayOfWeek.Wednesday, 9),
                (DayOfWeek.Tuesday, 10),
                (DayOfWeek.Thursday, 12),
                (DayOfWeek.Friday, 9),
                (DayOfWeek.Monday, 8)
            },
            DppPlatform.LinkedIn => new[]
            {
                (DayOfWeek.Tuesday, 10),   // Tuesday morning
                (DayOfWeek.Wednesday, 12), // Wednesday lunch
                (DayOfWeek.Thursday, 9),   // Thursday morning
                (DayOfWeek.Tuesday, 14),   // Tuesday afternoon
                (DayOfWeek.Wednesday, 9)   // Wednesday morning
            },
            DppPlatform.TikTok => new[]
            {
                (DayOfWeek.Saturday, 20),  // Saturday evening
                (DayOfWeek.Friday, 21),    // Friday night
                (DayOfWeek.Sunday, 20),    // Sunday evening
                (DayOfWeek.Saturday, 14),  // Saturday afternoon
                (DayOfWeek.Friday, 15)     // Friday afternoon
            },
            DppPlatform.YouTube => new[]
            {
                (DayOfWeek.Tuesday, 19),   // Tuesday evening
                (DayOfWeek.Thursday, 19),  // Thursday evening
                (DayOfWeek.Friday, 17),    // Friday late afternoon
                (DayOfWeek.Saturday, 11),  // Saturday morning
                (DayOfWeek.Sunday, 19)     // Sunday evening
            },
            _ => new[]
            {
                (DayOfWeek.Tuesday, 10),
                (DayOfWeek.Wednesday, 11),
                (DayOfWeek.Thursday, 14),
                (DayOfWeek.Friday, 10),
                (DayOfWeek.Monday, 9)
            }
        };

        // Platforms without their own table fall to the generic one. Each table has five entries,
        // so a count above five still yields five, and a count of zero or less yields an empty
        // list.
        return defaults.Take(count).Select((d, i) => new BestTimeRecommendation
        {
            DayOfWeek = d.Item1,
            HourOfDay = d.Item2,
            EngagementScore = 0,
            PostCount = 0,
            AvgEngagementRate = 0
        }).ToList();
    }
}
