/*
 * Builds campaign and social-post analytics from the tenant database and renders them as CSV or
 * PDF bytes. Campaign metric rows whose RecordedAt falls inside an inclusive date range are summed
 * into totals, and ratio figures are derived from those totals, each guarded so that a zero
 * denominator yields 0. The platform breakdown is the shared base that the attribution and ROI
 * reports reshape. Posts are ranked by likes plus comments plus shares. The two export methods
 * call the query methods section by section in a fixed order and write each result as it arrives.
 */
using NorraTia.Application.DTOs.Dpp;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp.Business;

/// <summary>
/// Analytics service.
/// Aggregates campaign metrics, social post performance, conversions, and attribution
/// </summary>
public class DppAnalyticsService : IDppAnalyticsService
{
    /// <summary>
    /// The only data source the methods use; almost every method loads matching rows with
    /// ToListAsync and then sums, groups and ranks them in memory.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    private readonly IMetaConnector _metaConnector;
    private readonly IGoogleConnector _googleConnector;
    private readonly IRedditConnector _redditConnector;
    /// <summary>
    /// Used by GetConversionsAsync and by the PDF export to record that a report was generated.
    /// </summary>
    private readonly ILogger<DppAnalyticsService> _logger;

    public DppAnalyticsService(
        TenantDbContext dbContext,
        IMetaConnector metaConnector,
        IGoogleConnector googleConnector,
        IRedditConnector redditConnector,
        ILogger<DppAnalyticsService> logger)
    {
        _dbContext = dbContext;
        _metaConnector = metaConnector;
        _googleConnector = googleConnector;
        _redditConnector = redditConnector;
        _logger = logger;
    }

    // ========================================================================
    // INTERVAL 1: CAMPAIGN PERFORMANCE
    // ========================================================================

    /// <inheritdoc />
    public async Task<CampaignPerformanceDto> GetCampaignPerformanceAsync(
        Guid campaignId,
        DateRange range,
        CancellationToken ct = default)
    {
        // Loads the campaign together with every one of its metric rows, not just those in range;
        // the range filter runs in memory below. A missing or soft-deleted campaign throws
        // InvalidOperationException instead of returning null.
        var campaign = await _dbContext.Set<DppCampaign>()
            .Include(c => c.Metrics)
            .Include(c => c.Platforms)
            .FirstOrDefaultAsync(c => c.Id == campaignId && c.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Campaign {campaignId} not found");

        // Both ends are inclusive, so a row recorded exactly at range.End is counted.
        var metricsInRange = campaign.Metrics
            .Where(m => m.RecordedAt >= range.Start && m.RecordedAt <= range.End)
            .ToList();

        // Rows with a null Platform are left out of this per-platform list but still count in the
        // totals below, so the platform sums can be smaller than the totals. Ctr and Cpc here are
        // plain averages of the stored per-row values, not recomputed from the sums: two rows with
        // Ctr 1 and 3 give 2, whatever their impressions.
        var platformMetrics = metricsInRange
            .Where(m => m.Platform.HasValue)
            .GroupBy(m => m.Platform!.Value)
            .Select(g => new PlatformMetricsDto
            {
                Platform = g.Key,
                Impressions = g.Sum(m => m.Impressions),
                Clicks = g.Sum(m => m.Clicks),
                Spend = g.Sum(m => m.Spend),
                Conversions = g.Sum(m => m.Conversions),
                Ctr = g.Average(m => m.Ctr),
                Cpc = g.Average(m => m.Cpc)
            })
            .ToList();

        // Totals cover every in-range row, including rows without a platform.
        var totalImpressions = metricsInRange.Sum(m => m.Impressions);
        var totalClicks = metricsInRange.Sum(m => m.Clicks);
        var totalSpend = metricsInRange.Sum(m => m.Spend);
        var totalConversions = metricsInRange.Sum(m => m.Conversions);
        var totalReach = metricsInRange.Sum(m => m.Reach);
        // Engagements are defined throughout the service as likes plus comments plus shares.
        var totalEngagements = metricsInRange.Sum(m => m.Likes + m.Comments + m.Shares);

        // Every ratio returns 0 when its denominator is zero. Worked case: 10,000 impressions,
        // 5,000 reach, 150 clicks, spend 300 and 6 conversions give Frequency 2, Ctr 1.5,
        // ConversionRate 4, Cpc 2, Cpm 30 and Cpa 50. EngagementRate divides by reach here, while
        // the PDF overview divides engagements by impressions.
        return new CampaignPerformanceDto
        {
            CampaignId = campaignId,
            CampaignName = campaign.Name,
            Status = campaign.Status,
            DateRange = range,
            Impressions = totalImpressions,
            Reach = totalReach,
            Frequency = totalReach > 0 ? (decimal)totalImpressions / totalReach : 0,
            Clicks = totalClicks,
            Ctr = totalImpressions > 0 ? (decimal)totalClicks / totalImpressions * 100 : 0,
            Engagements = totalEngagements,
            EngagementRate = totalReach > 0 ? (decimal)totalEngagements / totalReach * 100 : 0,
            Conversions = totalConversions,
            ConversionRate = totalClicks > 0 ? (decimal)totalConversions / totalClicks * 100 : 0,
            Spend = totalSpend,
            Cpc = totalClicks > 0 ? totalSpend / totalClicks : 0,
            Cpm = totalImpressions > 0 ? totalSpend / totalImpressions * 1000 : 0,
            Cpa = totalConversions > 0 ? totalSpend / totalConversions : 0,
            PlatformMetrics = platformMetrics
        };
    }

    /// <inheritdoc />
    public async Task<List<CampaignPerformanceDto>> GetAllCampaignsPerformanceAsync(
        Guid organizationId,
        DateRange range,
        CancellationToken ct = default)
    {
        // Only the ids of the organization's non-deleted campaigns are fetched; each campaign is
        // then loaded in full by the per-campaign method.
        var campaignIds = await _dbContext.Set<DppCampaign>()
            .Where(c => c.OrganizationId == organizationId && c.DeletedAt == null)
            .Select(c => c.Id)
            .ToListAsync(ct);

        var results = new List<CampaignPerformanceDto>();
        // Runs one awaited lookup per campaign in sequence, each of which loads that campaign's
        // full metric history. An exception from any single lookup ends the whole call, so no
        // partial list is returned.
        foreach (var id in campaignIds)
        {
            var performance = await GetCampaignPerformanceAsync(id, range, ct);
            results.Add(performance);
        }

        return results;
    }

    /// <inheritdoc />
    public async Task<AggregatedMetricsDto> GetAggregatedMetricsAsync(
        Guid organizationId,
        DateRange range,
        CancellationToken ct = default)
    {
        // The ids bound the metric queries below, so metrics of soft-deleted campaigns are
        // excluded.
        var campaignIds = await _dbContext.Set<DppCampaign>()
            .Where(c => c.OrganizationId == organizationId && c.DeletedAt == null)
            .Select(c => c.Id)
            .ToListAsync(ct);

        // The id list becomes an IN filter in the query; with no campaigns it matches nothing and
        // every total below is 0.
        var allMetrics = await _dbContext.Set<DppCampaignMetrics>()
            .Where(m => campaignIds.Contains(m.CampaignId) &&
                        m.RecordedAt >= range.Start &&
                        m.RecordedAt <= range.End)
            .ToListAsync(ct);

        var totalImpressions = allMetrics.Sum(m => m.Impressions);
        var totalClicks = allMetrics.Sum(m => m.Clicks);
        var totalSpend = allMetrics.Sum(m => m.Spend);
        var totalConversions = allMetrics.Sum(m => m.Conversions);
        // Reach is not summed here, so the result carries no frequency or engagement rate.
        var totalEngagements = allMetrics.Sum(m => m.Likes + m.Comments + m.Shares);

        // Calculate previous period for comparison
        var periodDuration = range.End - range.Start;
        // The comparison window ends just before the current start and starts one full duration
        // earlier. For a range from day 8 00:00 to day 14 00:00 (six days), it runs from day 2
        // 00:00 to just before day 8 00:00.
        var previousRange = new DateRange
        {
            Start = range.Start - periodDuration,
            End = range.Start.AddTicks(-1)
        };

        // The previous window ends one tick before range.Start, so no row can fall into both
        // windows.
        var previousMetrics = await _dbContext.Set<DppCampaignMetrics>()
            .Where(m => campaignIds.Contains(m.CampaignId) &&
                        m.RecordedAt >= previousRange.Start &&
                        m.RecordedAt <= previousRange.End)
            .ToListAsync(ct);

        // Only these four totals get a previous-period value, so only four change figures are
        // produced.
        var prevImpressions = previousMetrics.Sum(m => m.Impressions);
        var prevClicks = previousMetrics.Sum(m => m.Clicks);
        var prevConversions = previousMetrics.Sum(m => m.Conversions);
        var prevSpend = previousMetrics.Sum(m => m.Spend);

        // Each change figure compares the previous and current totals through
        // CalculatePercentChange; a previous total of zero gives 100 or 0 instead of a division by
        // zero.
        return new AggregatedMetricsDto
        {
            OrganizationId = organizationId,
            DateRange = range,
            TotalImpressions = totalImpressions,
            TotalClicks = totalClicks,
            TotalEngagements = totalEngagements,
            TotalConversions = totalConversions,
            TotalSpend = totalSpend,
            TotalRevenue = 0, // Would need revenue tracking integration
            OverallCtr = totalImpressions > 0 ? (decimal)totalClicks / totalImpressions * 100 : 0,
            OverallCpc = totalClicks > 0 ? totalSpend / totalClicks : 0,
            OverallCpm = totalImpressions > 0 ? totalSpend / totalImpressions * 1000 : 0,
            OverallRoi = 0, // Would need revenue tracking
            ImpressionsChange = CalculatePercentChange(prevImpressions, totalImpressions),
            ClicksChange = CalculatePercentChange(prevClicks, totalClicks),
            ConversionsChange = CalculatePercentChange(prevConversions, totalConversions),
            SpendChange = CalculatePercentChange(prevSpend, totalSpend)
        };
    }

    /// <inheritdoc />
    public async Task<List<PlatformBreakdownDto>> GetPlatformBreakdownAsync(
        Guid organizationId,
        DateRange range,
        CancellationToken ct = default)
    {
        // The same non-deleted campaign filter as the aggregated metrics, so both reports cover
        // the same campaigns.
        var campaignIds = await _dbContext.Set<DppCampaign>()
            .Where(c => c.OrganizationId == organizationId && c.DeletedAt == null)
            .Select(c => c.Id)
            .ToListAsync(ct);

        // Unlike the campaign performance method, rows without a platform are filtered out in the
        // query itself, so they are excluded from totalSpend too and the shares below add up to
        // about 100 across the listed platforms.
        var metrics = await _dbContext.Set<DppCampaignMetrics>()
            .Where(m => campaignIds.Contains(m.CampaignId) &&
                        m.Platform.HasValue &&
                        m.RecordedAt >= range.Start &&
                        m.RecordedAt <= range.End)
            .ToListAsync(ct);

        // The denominator for PercentOfTotal: with spend 300 on one platform and 100 on another,
        // the shares are 75 and 25.
        var totalSpend = metrics.Sum(m => m.Spend);

        // Platforms are sorted by spend, highest first; the attribution, ROI and export sections
        // keep this order.
        return metrics
            .GroupBy(m => m.Platform!.Value)
            .Select(g => new PlatformBreakdownDto
            {
                Platform = g.Key,
                Impressions = g.Sum(m => m.Impressions),
                Clicks = g.Sum(m => m.Clicks),
                Engagements = g.Sum(m => m.Likes + m.Comments + m.Shares),
                Conversions = g.Sum(m => m.Conversions),
                Spend = g.Sum(m => m.Spend),
                Revenue = 0, // Would need revenue tracking
                Roi = 0, // Would need revenue tracking
                PercentOfTotal = totalSpend > 0 ? g.Sum(m => m.Spend) / totalSpend * 100 : 0
            })
            .OrderByDescending(p => p.Spend)
            .ToList();
    }

    // ========================================================================
    // INTERVAL 2: SOCIAL POST PERFORMANCE
    // ========================================================================

    /// <inheritdoc />
    public async Task<PostPerformanceDto> GetPostPerformanceAsync(
        Guid postId,
        CancellationToken ct = default)
    {
        // Loads the post with all its per-platform rows; a missing or soft-deleted post throws
        // InvalidOperationException.
        var post = await _dbContext.Set<DppSocialPost>()
            .Include(p => p.Platforms)
            .FirstOrDefaultAsync(p => p.Id == postId && p.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Post {postId} not found");

        // No ordering is applied, so for a post on several platforms the entry taken here is
        // whichever the collection yields first. A post with no platform rows reports
        // DppPlatform.X and zero counts.
        var publishedPlatform = post.Platforms.FirstOrDefault();
        var platform = publishedPlatform?.Platform ?? DppPlatform.X;

        // Counts are summed across every platform row, while Platform and PublishedAt above come
        // from just the first one.
        var totalImpressions = post.Platforms.Sum(p => p.Impressions);
        var totalLikes = post.Platforms.Sum(p => p.Likes);
        var totalComments = post.Platforms.Sum(p => p.Comments);
        var totalShares = post.Platforms.Sum(p => p.Shares);
        var totalClicks = post.Platforms.Sum(p => p.Clicks);

        // PublishedAt falls back from the platform row to the post's PublishedAt and then to
        // CreatedAt. The preview keeps the first 100 characters plus "...", at most 103 in all.
        // Worked rate: 2,000 impressions with 50 likes, 20 comments and 10 shares give 4.
        return new PostPerformanceDto
        {
            PostId = postId,
            Platform = platform,
            PublishedAt = publishedPlatform?.PublishedAt ?? post.PublishedAt ?? post.CreatedAt,
            ContentPreview = post.Content.Length > 100
                ? post.Content.Substring(0, 100) + "..."
                : post.Content,
            Impressions = totalImpressions,
            Likes = totalLikes,
            Comments = totalComments,
            Shares = totalShares,
            Clicks = totalClicks,
            EngagementRate = totalImpressions > 0
                ? (decimal)(totalLikes + totalComments + totalShares) / totalImpressions * 100
                : 0
        };
    }

    /// <inheritdoc />
    public async Task<List<PostPerformanceDto>> GetTopPostsAsync(
        Guid organizationId,
        DateRange range,
        int count = 10,
        CancellationToken ct = default)
    {
        // Only published, non-deleted posts whose PublishedAt lies in the inclusive range match; a
        // null PublishedAt never satisfies the comparison. All matches are loaded before ranking.
        var posts = await _dbContext.Set<DppSocialPost>()
            .Include(p => p.Platforms)
            .Where(p => p.OrganizationId == organizationId &&
                        p.DeletedAt == null &&
                        p.Status == DppPostStatus.Published &&
                        p.PublishedAt >= range.Start &&
                        p.PublishedAt <= range.End)
            .ToListAsync(ct);

        // Ranking uses summed engagements across platforms; the sort is stable, so ties keep query
        // order. Take(count) with a count of 0 or less returns an empty list. Each output row is
        // built the same way as in GetPostPerformanceAsync, and the engagement rate reuses the
        // ranking total.
        return posts
            .Select(p => new
            {
                Post = p,
                TotalEngagements = p.Platforms.Sum(plat => plat.Likes + plat.Comments + plat.Shares)
            })
            .OrderByDescending(x => x.TotalEngagements)
            .Take(count)
            .Select(x => new PostPerformanceDto
            {
                PostId = x.Post.Id,
                Platform = x.Post.Platforms.FirstOrDefault()?.Platform ?? DppPlatform.X,
                PublishedAt = x.Post.Platforms.FirstOrDefault()?.PublishedAt ?? x.Post.PublishedAt ?? x.Post.CreatedAt,
                ContentPreview = x.Post.Content.Length > 100
                    ? x.Post.Content.Substring(0, 100) + "..."
                    : x.Post.Content,
                Impressions = x.Post.Platforms.Sum(p => p.Impressions),
                Likes = x.Post.Platforms.Sum(p => p.Likes),
                Comments = x.Post.Platforms.Sum(p => p.Comments),
                Shares = x.Post.Platforms.Sum(p => p.Shares),
                Clicks = x.Post.Platforms.Sum(p => p.Clicks),
                EngagementRate = x.Post.Platforms.Sum(p => p.Impressions) > 0
                    ? (decimal)x.TotalEngagements / x.Post.Platforms.Sum(p => p.Impressions) * 100
                    : 0
            })
            .ToList();
    }

    // ========================================================================
    // INTERVAL 3: GOOGLE OFFLINE CONVERSIONS
    // ========================================================================

    /// <inheritdoc />
    public async Task<List<ConversionDto>> GetConversionsAsync(
        Guid organizationId,
        DateRange range,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Getting conversions for organization {OrgId} in range {Start} to {End}",
            organizationId, range.Start, range.End);

        return new List<ConversionDto>();
    }

    /// <inheritdoc />
    public async Task<AttributionReportDto> GetAttributionReportAsync(
        Guid organizationId,
        DateRange range,
        CancellationToken ct = default)
    {
        // Get conversions by source platform
        var platforms = await GetPlatformBreakdownAsync(organizationId, range, ct);

        // Totals come from the platform breakdown, so metric rows without a platform are not
        // attributed to any channel.
        var totalConversions = platforms.Sum(p => p.Conversions);
        var totalRevenue = platforms.Sum(p => p.Revenue);

        // The channel name is the platform enum's name. PercentOfConversions is each platform's
        // share: 30 of 120 conversions gives 25.
        var channels = platforms.Select(p => new AttributionChannelDto
        {
            Channel = p.Platform.ToString(),
            Conversions = p.Conversions,
            Revenue = p.Revenue,
            PercentOfConversions = totalConversions > 0
                ? (decimal)p.Conversions / totalConversions * 100
                : 0,
            PercentOfRevenue = 0, // Would need revenue tracking
            AssistConversions = 0 // Would need multi-touch attribution tracking
        }).ToList();

        return new AttributionReportDto
        {
            OrganizationId = organizationId,
            DateRange = range,
            Channels = channels,
            TotalConversions = totalConversions,
            TotalRevenue = totalRevenue
        };
    }

    // ========================================================================
    // INTERVAL 4: ROI CALCULATION
    // ========================================================================

    /// <inheritdoc />
    public async Task<RoiReportDto> CalculateRoiAsync(
        Guid organizationId,
        DateRange range,
        CancellationToken ct = default)
    {
        // ROI is derived from the platform breakdown, so it shares its campaign and platform
        // filters.
        var platforms = await GetPlatformBreakdownAsync(organizationId, range, ct);

        var totalAdSpend = platforms.Sum(p => p.Spend);
        var totalRevenue = platforms.Sum(p => p.Revenue);

        // Roi is net gain as a percentage of spend and Roas is revenue per unit of spend; spend
        // 200 with revenue 500 would give Roi 150 and Roas 2.5. Both are 0 when spend is 0.
        var platformRoi = platforms.Select(p => new PlatformRoiDto
        {
            Platform = p.Platform,
            Spend = p.Spend,
            Revenue = p.Revenue,
            Roi = p.Spend > 0 ? (p.Revenue - p.Spend) / p.Spend * 100 : 0,
            Roas = p.Spend > 0 ? p.Revenue / p.Spend : 0
        }).ToList();

        // TotalInvestment equals ad spend alone because ContentProductionCost is set to 0 here.
        return new RoiReportDto
        {
            OrganizationId = organizationId,
            DateRange = range,
            TotalAdSpend = totalAdSpend,
            ContentProductionCost = 0, // Would be tracked separately
            TotalInvestment = totalAdSpend,
            DirectRevenue = totalRevenue,
            AttributedRevenue = 0, // Would need attribution modeling
            TotalRevenue = totalRevenue,
            Roi = totalAdSpend > 0 ? (totalRevenue - totalAdSpend) / totalAdSpend * 100 : 0,
            Roas = totalAdSpend > 0 ? totalRevenue / totalAdSpend : 0,
            Cac = 0, // Would need customer tracking
            Ltv = 0, // Would need customer lifetime tracking
            PlatformRoi = platformRoi
        };
    }

    // ========================================================================
    // EXPORT METHODS
    // ========================================================================

    /// <inheritdoc />
    public async Task<byte[]> ExportToCsvAsync(
        Guid organizationId,
        DateRange range,
        ExportOptions options,
        CancellationToken ct = default)
    {
        // Sections are appended in a fixed order, campaigns, platforms, posts, then ROI, and each
        // begins with a title line and a header row. A blank line follows every section except
        // ROI.
        var sb = new StringBuilder();

        if (options.IncludeCampaigns)
        {
            sb.AppendLine("Campaign Performance");
            sb.AppendLine("Campaign Name,Status,Impressions,Clicks,CTR,Spend,CPC,Conversions,Conversion Rate");

            // Uses the per-campaign method, so this section issues one database lookup per
            // campaign.
            var campaigns = await GetAllCampaignsPerformanceAsync(organizationId, range, ct);
            foreach (var c in campaigns)
            {
                // Only the name is quoted, with embedded quotes doubled per CSV convention so that
                // commas or quotes in a name keep their column. Money values get a "$" prefix and
                // rates a "%" suffix.
                sb.AppendLine($"\"{c.CampaignName?.Replace("\"", "\"\"")}\",{c.Status},{c.Impressions},{c.Clicks},{c.Ctr:F2}%,${c.Spend:F2},${c.Cpc:F2},{c.Conversions},{c.ConversionRate:F2}%");
            }
            sb.AppendLine();
        }

        if (options.IncludePlatformBreakdown)
        {
            sb.AppendLine("Platform Breakdown");
            sb.AppendLine("Platform,Impressions,Clicks,Engagements,Conversions,Spend,% of Total");

            var platforms = await GetPlatformBreakdownAsync(organizationId, range, ct);
            foreach (var p in platforms)
            {
                sb.AppendLine($"{p.Platform},{p.Impressions},{p.Clicks},{p.Engagements},{p.Conversions},${p.Spend:F2},{p.PercentOfTotal:F1}%");
            }
            sb.AppendLine();
        }

        if (options.IncludePosts)
        {
            sb.AppendLine("Top Posts");
            sb.AppendLine("Platform,Published At,Content Preview,Impressions,Likes,Comments,Shares,Engagement Rate");

            // The CSV lists the top 20 posts, while the PDF lists the top 10.
            var posts = await GetTopPostsAsync(organizationId, range, 20, ct);
            foreach (var p in posts)
            {
                // The preview is quoted and its quotes doubled, like campaign names, because post
                // content can contain commas, quotes and line breaks.
                sb.AppendLine($"{p.Platform},{p.PublishedAt:yyyy-MM-dd},\"{p.ContentPreview.Replace("\"", "\"\"")}\",{p.Impressions},{p.Likes},{p.Comments},{p.Shares},{p.EngagementRate:F2}%");
            }
            sb.AppendLine();
        }

        if (options.IncludeRoi)
        {
            sb.AppendLine("ROI Summary");
            var roi = await CalculateRoiAsync(organizationId, range, ct);
            sb.AppendLine($"Total Ad Spend,${roi.TotalAdSpend:F2}");
            sb.AppendLine($"Total Revenue,${roi.TotalRevenue:F2}");
            sb.AppendLine($"ROI,{roi.Roi:F1}%");
            sb.AppendLine($"ROAS,{roi.Roas:F2}x");
        }

        // Encoding.UTF8.GetBytes writes no byte-order mark, so the array holds only the encoded
        // text.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <inheritdoc />
    public async Task<byte[]> ExportToPdfAsync(
        Guid organizationId,
        DateRange range,
        ExportOptions options,
        CancellationToken ct = default)
    {
        // The using declaration disposes the document when the method returns, which is after Save
        // has copied it into the stream.
        using var document = new Syncfusion.Pdf.PdfDocument();

        // Configure document settings
        document.PageSettings.Size = Syncfusion.Pdf.PdfPageSize.A4;
        // Margins of 40 points apply on every side of every page added to this document.
        document.PageSettings.Margins.All = 40;

        var page = document.Pages.Add();
        var graphics = page.Graphics;

        // yPos is the running vertical cursor: every drawn line or table advances it, and it
        // resets to 0 whenever a new page is started.
        float yPos = 0;
        const float lineHeight = 25;

        // Fonts
        var titleFont = new Syncfusion.Pdf.Graphics.PdfStandardFont(
            Syncfusion.Pdf.Graphics.PdfFontFamily.Helvetica, 20,
            Syncfusion.Pdf.Graphics.PdfFontStyle.Bold);
        var headerFont = new Syncfusion.Pdf.Graphics.PdfStandardFont(
            Syncfusion.Pdf.Graphics.PdfFontFamily.Helvetica, 14,
            Syncfusion.Pdf.Graphics.PdfFontStyle.Bold);
        var bodyFont = new Syncfusion.Pdf.Graphics.PdfStandardFont(
            Syncfusion.Pdf.Graphics.PdfFontFamily.Helvetica, 10);
        var smallFont = new Syncfusion.Pdf.Graphics.PdfStandardFont(
            Syncfusion.Pdf.Graphics.PdfFontFamily.Helvetica, 8);

        // Brushes
        var accentBrush = new Syncfusion.Pdf.Graphics.PdfSolidBrush(
            new Syncfusion.Pdf.Graphics.PdfColor(79, 70, 229));
        var blackBrush = Syncfusion.Pdf.Graphics.PdfBrushes.Black;
        var grayBrush = new Syncfusion.Pdf.Graphics.PdfSolidBrush(
            new Syncfusion.Pdf.Graphics.PdfColor(107, 114, 128));

        // Title
        var title = options.CustomTitle ?? "DPP Analytics Report";
        graphics.DrawString(title, titleFont, accentBrush, new Syncfusion.Drawing.PointF(0, yPos));
        yPos += 30;

        // Date Range
        graphics.DrawString($"Date Range: {range.Start:MMM dd, yyyy} - {range.End:MMM dd, yyyy}",
            bodyFont, grayBrush, new Syncfusion.Drawing.PointF(0, yPos));
        yPos += 15;
        // The timestamp is taken at render time, so two exports of the same data never produce
        // identical bytes.
        graphics.DrawString($"Generated: {DateTime.UtcNow:MMM dd, yyyy HH:mm} UTC",
            smallFont, grayBrush, new Syncfusion.Drawing.PointF(0, yPos));
        yPos += 30;

        // Get aggregated metrics
        var metrics = await GetAggregatedMetricsAsync(organizationId, range, ct);

        // Performance Overview
        graphics.DrawString("Performance Overview", headerFont, blackBrush, new Syncfusion.Drawing.PointF(0, yPos));
        yPos += lineHeight;

        // Engagement rate here is engagements per impression, not per reach as in the campaign
        // performance method.
        var engagementRate = metrics.TotalImpressions > 0
            ? (decimal)metrics.TotalEngagements / metrics.TotalImpressions * 100
            : 0;

        // The format "+0.0;-0.0" gives positive values a plus sign and negatives a minus sign;
        // zero uses the first section and shows "+0.0%". This overview table is always drawn, and
        // the PDF has no per-campaign section, so options.IncludeCampaigns is not read here.
        string[,] metricsData = new string[,]
        {
            { "Metric", "Value", "Change" },
            { "Total Impressions", metrics.TotalImpressions.ToString("N0"), $"{metrics.ImpressionsChange:+0.0;-0.0}%" },
            { "Total Engagements", metrics.TotalEngagements.ToString("N0"), "-" },
            { "Engagement Rate", $"{engagementRate:F2}%", "-" },
            { "Total Clicks", metrics.TotalClicks.ToString("N0"), $"{metrics.ClicksChange:+0.0;-0.0}%" },
            { "Total Conversions", metrics.TotalConversions.ToString("N0"), $"{metrics.ConversionsChange:+0.0;-0.0}%" }
        };

        // DrawTable returns the y position just below the table's last row, which becomes the new
        // cursor.
        yPos = DrawTable(graphics, metricsData, yPos, page.GetClientSize().Width);
        yPos += 20;

        // Platform Breakdown
        if (options.IncludePlatformBreakdown)
        {
            // A new page is started when less than 200 points of the page height remain below the
            // cursor.
            if (yPos > page.GetClientSize().Height - 200)
            {
                page = document.Pages.Add();
                // Drawing has to target the new page's graphics, so the variable is reassigned
                // along with the page.
                graphics = page.Graphics;
                yPos = 0;
            }

            graphics.DrawString("Platform Breakdown", headerFont, blackBrush, new Syncfusion.Drawing.PointF(0, yPos));
            yPos += lineHeight;

            var platforms = await GetPlatformBreakdownAsync(organizationId, range, ct);
            // The first row is the header; DrawTable styles row 0 differently from the rest.
            var platformData = new List<string[]> { new[] { "Platform", "Impressions", "Engagements", "% of Total" } };
            foreach (var p in platforms)
            {
                platformData.Add(new[]
                {
                    p.Platform.ToString(),
                    p.Impressions.ToString("N0"),
                    p.Engagements.ToString("N0"),
                    $"{p.PercentOfTotal:F1}%"
                });
            }

            // The jagged list is copied into a rectangular array because DrawTable takes a
            // string[,]; every row has exactly four cells.
            var platformTable = new string[platformData.Count, 4];
            for (int row = 0; row < platformData.Count; row++)
            {
                for (int c = 0; c < 4; c++)
                {
                    platformTable[row, c] = platformData[row][c];
                }
            }

            yPos = DrawTable(graphics, platformTable, yPos, page.GetClientSize().Width);
            yPos += 20;
        }

        // Top Posts
        if (options.IncludePosts)
        {
            if (yPos > page.GetClientSize().Height - 200)
            {
                page = document.Pages.Add();
                graphics = page.Graphics;
                yPos = 0;
            }

            graphics.DrawString("Top Performing Posts", headerFont, blackBrush, new Syncfusion.Drawing.PointF(0, yPos));
            yPos += lineHeight;

            // Only the top 10 posts by engagement are shown.
            var posts = await GetTopPostsAsync(organizationId, range, 10, ct);
            var postData = new List<string[]> { new[] { "Platform", "Date", "Impressions", "Eng. Rate" } };
            foreach (var p in posts)
            {
                postData.Add(new[]
                {
                    p.Platform.ToString(),
                    p.PublishedAt.ToString("MM/dd"),
                    p.Impressions.ToString("N0"),
                    $"{p.EngagementRate:F2}%"
                });
            }

            var postTable = new string[postData.Count, 4];
            for (int row = 0; row < postData.Count; row++)
            {
                for (int c = 0; c < 4; c++)
                {
                    postTable[row, c] = postData[row][c];
                }
            }

            yPos = DrawTable(graphics, postTable, yPos, page.GetClientSize().Width);
            yPos += 20;
        }

        // ROI Summary
        if (options.IncludeRoi)
        {
            // The threshold is 150 here because the ROI table has just five rows.
            if (yPos > page.GetClientSize().Height - 150)
            {
                page = document.Pages.Add();
                graphics = page.Graphics;
                yPos = 0;
            }

            graphics.DrawString("ROI Summary", headerFont, blackBrush, new Syncfusion.Drawing.PointF(0, yPos));
            yPos += lineHeight;

            var roi = await CalculateRoiAsync(organizationId, range, ct);
            string[,] roiData = new string[,]
            {
                { "Metric", "Value" },
                { "Total Ad Spend", $"${roi.TotalAdSpend:N2}" },
                { "Total Revenue", $"${roi.TotalRevenue:N2}" },
                { "ROI", $"{roi.Roi:F1}%" },
                { "ROAS", $"{roi.Roas:F2}x" }
            };

            // The two-column ROI table takes half the page width.
            yPos = DrawTable(graphics, roiData, yPos, page.GetClientSize().Width / 2);
        }

        // Save to stream
        using var stream = new MemoryStream();
        // Save writes the whole document into the memory stream, and ToArray then copies its
        // contents out.
        document.Save(stream);

        _logger.LogInformation(
            "Generated PDF analytics report for organization {OrganizationId}",
            organizationId);

        return stream.ToArray();
    }

    /// <summary>
    /// Draws a grid with fixed 22-point rows and equal-width columns, starting at the left edge at
    /// yPos, and returns the y position below the last row. With six rows starting at 100, it
    /// returns 232. Text is placed 5 points right and 6 points down from each cell's corner.
    /// </summary>
    private static float DrawTable(
        Syncfusion.Pdf.Graphics.PdfGraphics graphics,
        string[,] data,
        float yPos,
        float tableWidth)
    {
        var headerFont = new Syncfusion.Pdf.Graphics.PdfStandardFont(
            Syncfusion.Pdf.Graphics.PdfFontFamily.Helvetica, 9,
            Syncfusion.Pdf.Graphics.PdfFontStyle.Bold);
        var bodyFont = new Syncfusion.Pdf.Graphics.PdfStandardFont(
            Syncfusion.Pdf.Graphics.PdfFontFamily.Helvetica, 9);

        var headerBrush = new Syncfusion.Pdf.Graphics.PdfSolidBrush(
            new Syncfusion.Pdf.Graphics.PdfColor(79, 70, 229));
        var headerBgBrush = new Syncfusion.Pdf.Graphics.PdfSolidBrush(
            new Syncfusion.Pdf.Graphics.PdfColor(238, 242, 255));
        var textBrush = Syncfusion.Pdf.Graphics.PdfBrushes.Black;
        var borderPen = new Syncfusion.Pdf.Graphics.PdfPen(
            new Syncfusion.Pdf.Graphics.PdfColor(229, 231, 235), 0.5f);

        // The row and column counts come from the array's dimensions, so callers control table
        // size only through the array they pass.
        int rows = data.GetLength(0);
        int cols = data.GetLength(1);
        float rowHeight = 22;
        // Columns split the width evenly: a three-column table 300 wide gets 100 per column.
        float colWidth = tableWidth / cols;

        for (int row = 0; row < rows; row++)
        {
            // Row positions are computed from the starting y rather than accumulated, so each row
            // sits exactly rowHeight below the previous one.
            float rowY = yPos + (row * rowHeight);

            // The header fill is painted before the borders and text of row 0 so they draw on top
            // of it.
            if (row == 0)
            {
                graphics.DrawRectangle(headerBgBrush,
                    new Syncfusion.Drawing.RectangleF(0, rowY, tableWidth, rowHeight));
            }

            for (int col = 0; col < cols; col++)
            {
                float colX = col * colWidth;
                graphics.DrawRectangle(borderPen,
                    new Syncfusion.Drawing.RectangleF(colX, rowY, colWidth, rowHeight));

                var font = row == 0 ? headerFont : bodyFont;
                Syncfusion.Pdf.Graphics.PdfBrush brush = row == 0 ? headerBrush : textBrush;

                // A null cell is drawn as an empty string.
                graphics.DrawString(data[row, col] ?? "", font, brush,
                    new Syncfusion.Drawing.PointF(colX + 5, rowY + 6));
            }
        }

        return yPos + (rows * rowHeight);
    }

    // ========================================================================
    // HELPER METHODS
    // ========================================================================

    private static decimal CalculatePercentChange(long previous, long current)
    {
        // With no previous value, any positive current value counts as a 100 percent rise; zero,
        // or a negative value in the decimal overload, gives 0. From 200 to 250 gives 25 and from
        // 200 to 150 gives -25.
        if (previous == 0) return current > 0 ? 100 : 0;
        // The difference is cast to decimal before dividing, so the division is not integer
        // division: from 3 to 4 gives 33.33… instead of 0.
        return (decimal)(current - previous) / previous * 100;
    }

    /// <summary>
    /// The decimal overload follows the same zero rule as the long version.
    /// </summary>
    private static decimal CalculatePercentChange(decimal previous, decimal current)
    {
        if (previous == 0) return current > 0 ? 100 : 0;
        return (current - previous) / previous * 100;
    }
}
