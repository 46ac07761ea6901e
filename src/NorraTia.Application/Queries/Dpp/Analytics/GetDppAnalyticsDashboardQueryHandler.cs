/*
 * Assembles the DPP analytics dashboard for the current tenant. It loads campaigns with their
 * metrics, published posts with per-platform stats, assets, collaborators, outreach campaigns and
 * outreach contacts, each restricted to the tenant and to rows whose DeletedAt is null. All
 * loading happens first, and the aggregations then run in memory over those lists. The date range
 * limits metrics, posts and assets. Collaborators and outreach data are not limited by date.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Dpp.Analytics;

public class GetDppAnalyticsDashboardQueryHandler : IQueryHandler<GetDppAnalyticsDashboardQuery, GetDppAnalyticsDashboardResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetDppAnalyticsDashboardQueryHandler> _logger;

    public GetDppAnalyticsDashboardQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetDppAnalyticsDashboardQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Only the campaign list is narrowed by CampaignId. Posts, assets, collaborators and outreach
    /// figures stay tenant-wide even when a single campaign is requested.
    /// </summary>
    public async Task<GetDppAnalyticsDashboardResult> HandleAsync(
        GetDppAnalyticsDashboardQuery query,
        CancellationToken cancellationToken = default)
    {
        // Without a tenant, the handler returns an empty result instead of throwing; its
        // collections and nested objects are already initialised to empty instances.
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            _logger.LogWarning("No tenant context for GetDppAnalyticsDashboardQuery");
            return new GetDppAnalyticsDashboardResult();
        }

        var result = new GetDppAnalyticsDashboardResult();

        // The metrics are included so that date filtering can happen in memory. Each campaign's
        // full metric history is therefore loaded, whatever the range.
        var campaignsQuery = _context.DppCampaigns
            .Include(c => c.Metrics)
            .Where(c => c.OrganizationId == tenantId.Value && c.DeletedAt == null);

        if (query.CampaignId.HasValue)
        {
            campaignsQuery = campaignsQuery.Where(c => c.Id == query.CampaignId.Value);
        }

        var campaigns = await campaignsQuery.ToListAsync(cancellationToken);

        // Both range bounds are inclusive. An EndDate at midnight excludes metrics recorded later
        // on that day.
        var allMetrics = campaigns
            .SelectMany(c => c.Metrics)
            .Where(m => m.RecordedAt >= query.StartDate && m.RecordedAt <= query.EndDate)
            .ToList();

        // Posts with a null PublishedAt fail both lifted comparisons, so unpublished posts never
        // enter any post-based figure.
        var posts = await _context.DppSocialPosts
            .Include(p => p.Platforms)
            .Where(p => p.OrganizationId == tenantId.Value &&
                        p.DeletedAt == null &&
                        p.PublishedAt >= query.StartDate &&
                        p.PublishedAt <= query.EndDate)
            .ToListAsync(cancellationToken);

        var assets = await _context.DppAssets
            .Where(a => a.OrganizationId == tenantId.Value &&
                        a.DeletedAt == null &&
                        a.CreatedAt >= query.StartDate &&
                        a.CreatedAt <= query.EndDate)
            .ToListAsync(cancellationToken);

        var collaborators = await _context.DppCollaborators
            .Where(c => c.OrganizationId == tenantId.Value && c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var outreachCampaigns = await _context.DppOutreachCampaigns
            .Where(oc => oc.OrganizationId == tenantId.Value && oc.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Contacts are filtered by tenant through their Campaign navigation rather than a column
        // of their own.
        var outreachContacts = await _context.DppOutreachContacts
            .Where(oc => oc.Campaign.OrganizationId == tenantId.Value && oc.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Each rate is a percentage guarded against division by zero. For example, 50 clicks over
        // 2,000 impressions gives a click-through rate of 2.5, and a spend of 100 over those 50
        // clicks gives a cost per click of 2. Engagements are likes plus comments plus shares,
        // summed over every platform of every post.
        result.Summary = new DppAnalyticsSummary
        {
            TotalAdSpend = allMetrics.Sum(m => m.Spend),
            TotalAdImpressions = allMetrics.Sum(m => m.Impressions),
            TotalAdClicks = allMetrics.Sum(m => m.Clicks),
            TotalConversions = allMetrics.Sum(m => m.Conversions),
            AverageClickThroughRate = allMetrics.Sum(m => m.Impressions) > 0
                ? (decimal)allMetrics.Sum(m => m.Clicks) / allMetrics.Sum(m => m.Impressions) * 100
                : 0,
            AverageCostPerClick = allMetrics.Sum(m => m.Clicks) > 0
                ? allMetrics.Sum(m => m.Spend) / allMetrics.Sum(m => m.Clicks)
                : 0,
            ReturnOnAdSpend = 0,
            TotalPostsPublished = posts.Count,
            TotalSocialImpressions = posts.Sum(p => p.Platforms.Sum(pl => pl.Impressions)),
            TotalEngagements = posts.Sum(p => p.Platforms.Sum(pl => pl.Likes + pl.Comments + pl.Shares)),
            EngagementRate = posts.Sum(p => p.Platforms.Sum(pl => pl.Impressions)) > 0
                ? (decimal)posts.Sum(p => p.Platforms.Sum(pl => pl.Likes + pl.Comments + pl.Shares)) /
                  posts.Sum(p => p.Platforms.Sum(pl => pl.Impressions)) * 100
                : 0,
            TotalAssetsCreated = assets.Count,
            AiGeneratedAssets = 0,
            TotalEmailsSent = collaborators.Sum(c => c.EmailsSent),
            TotalEmailsOpened = collaborators.Sum(c => c.EmailsOpened),
            EmailOpenRate = collaborators.Sum(c => c.EmailsSent) > 0
                ? (decimal)collaborators.Sum(c => c.EmailsOpened) / collaborators.Sum(c => c.EmailsSent) * 100
                : 0
        };

        // Each campaign re-applies the same date filter to its own metrics. A campaign with no
        // metrics in range still appears, with zero totals and rates. The list is ordered by
        // spend, highest first.
        result.CampaignPerformance = campaigns
            .Select(c =>
            {
                var metrics = c.Metrics
                    .Where(m => m.RecordedAt >= query.StartDate && m.RecordedAt <= query.EndDate)
                    .ToList();

                return new DppCampaignPerformance
                {
                    CampaignId = c.Id,
                    CampaignName = c.Name,
                    Status = c.Status.ToString(),
                    Spend = metrics.Sum(m => m.Spend),
                    Impressions = metrics.Sum(m => m.Impressions),
                    Clicks = metrics.Sum(m => m.Clicks),
                    Conversions = metrics.Sum(m => m.Conversions),
                    ClickThroughRate = metrics.Sum(m => m.Impressions) > 0
                        ? (decimal)metrics.Sum(m => m.Clicks) / metrics.Sum(m => m.Impressions) * 100
                        : 0,
                    CostPerClick = metrics.Sum(m => m.Clicks) > 0
                        ? metrics.Sum(m => m.Spend) / metrics.Sum(m => m.Clicks)
                        : 0,
                    ReturnOnAdSpend = 0
                };
            })
            .OrderByDescending(c => c.Spend)
            .ToList();

        // The ten posts with the most summed engagements are kept. The preview is cut to 100
        // characters plus an ellipsis. PublishedAt falls back to CreatedAt, although the earlier
        // filter only admits posts that have a publish date.
        result.TopPosts = posts
            .OrderByDescending(p => p.Platforms.Sum(pl => pl.Likes + pl.Comments + pl.Shares))
            .Take(10)
            .Select(p =>
            {
                var impressions = p.Platforms.Sum(pl => pl.Impressions);
                var engagements = p.Platforms.Sum(pl => pl.Likes + pl.Comments + pl.Shares);
                
                return new DppSocialPostPerformance
                {
                    PostId = p.Id,
                    ContentPreview = p.Content.Length > 100 ? p.Content[..100] + "..." : p.Content,
                    PublishedAt = p.PublishedAt ?? p.CreatedAt,
                    Platforms = p.Platforms.Select(pl => pl.Platform.ToString()).ToList(),
                    Impressions = impressions,
                    Likes = p.Platforms.Sum(pl => pl.Likes),
                    Comments = p.Platforms.Sum(pl => pl.Comments),
                    Shares = p.Platforms.Sum(pl => pl.Shares),
                    EngagementRate = impressions > 0 ? (decimal)engagements / impressions * 100 : 0
                };
            })
            .ToList();

        // Ad metrics are grouped by their own Platform value. A null key is reported as "Unknown".
        var platformGroups = allMetrics
            .GroupBy(m => m.Platform)
            .Select(g => new
            {
                Platform = g.Key,
                Impressions = g.Sum(m => m.Impressions),
                Clicks = g.Sum(m => m.Clicks),
                Spend = g.Sum(m => m.Spend)
            })
            .ToList();

        // The shares are computed against impressions within the ad metrics only. For example, a
        // platform with 300 of 1,200 impressions gets 25.
        var totalImpressions = platformGroups.Sum(p => p.Impressions);

        result.PlatformBreakdown = platformGroups
            .Select(p => new DppPlatformBreakdown
            {
                Platform = p.Platform?.ToString() ?? "Unknown",
                Impressions = p.Impressions,
                Clicks = p.Clicks,
                Engagements = p.Clicks,
                Spend = p.Spend,
                PercentageOfTotal = totalImpressions > 0 ? (decimal)p.Impressions / totalImpressions * 100 : 0
            })
            .OrderByDescending(p => p.Impressions)
            .ToList();

        // One entry is made per calendar day of RecordedAt, in ascending order. Days with
        // published posts but no metrics produce no entry. PostsPublished counts the posts whose
        // publish date falls on that day.
        result.DailyMetrics = allMetrics
            .GroupBy(m => m.RecordedAt.Date)
            .OrderBy(g => g.Key)
            .Select(g => new DppDailyMetrics
            {
                Date = g.Key,
                Spend = g.Sum(m => m.Spend),
                Impressions = g.Sum(m => m.Impressions),
                Clicks = g.Sum(m => m.Clicks),
                Engagements = g.Sum(m => m.Clicks),
                PostsPublished = posts.Count(p => p.PublishedAt?.Date == g.Key)
            })
            .ToList();

        // Contacts count as in progress when a next email is scheduled and as completed when none
        // is. Paused contacts fall into neither count. AverageResponseRate reuses the
        // opened-over-sent ratio behind EmailOpenRate.
        result.CollaboratorStats = new DppCollaboratorStats
        {
            TotalCollaborators = collaborators.Count,
            ActiveOutreachCampaigns = outreachCampaigns.Count(oc => oc.Status == DppCampaignStatus.Active),
            ContactsInProgress = outreachContacts.Count(oc => oc.NextEmailAt.HasValue && !oc.IsPaused),
            CompletedSequences = outreachContacts.Count(oc => !oc.NextEmailAt.HasValue && !oc.IsPaused),
            AverageResponseRate = collaborators.Sum(c => c.EmailsSent) > 0
                ? (decimal)collaborators.Sum(c => c.EmailsOpened) / collaborators.Sum(c => c.EmailsSent) * 100
                : 0
        };

        // The result is filled section by section, and no section depends on another apart from
        // the shared loaded lists.
        return result;
    }
}
