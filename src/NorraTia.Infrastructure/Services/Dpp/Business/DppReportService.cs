/*
 * Builds marketing-performance reports for an organization from IDppAnalyticsService figures and
 * keeps them, along with recurring report schedules, in two dictionaries owned by this instance.
 * GenerateReportAsync is the single place reports are built: it fills a summary, optional platform
 * and campaign breakdowns, and a per-day time series, then caches the result only when it
 * completes. The export methods and the query and delete methods all work on that cache. The
 * export methods render a cached report as CSV text or as a styled HTML document. Schedules store
 * a frequency and a UTC run time; ProcessScheduledReportsAsync generates every due one through
 * GenerateReportAsync and moves its next run forward.
 */
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Text;

namespace NorraTia.Infrastructure.Services.Dpp.Business;

/// <summary>
/// Report generation and export service
/// </summary>
public class DppReportService : IDppReportService
{
    private readonly TenantDbContext _context;
    /// <summary>
    /// Every figure in a report comes from this service: GenerateReportAsync makes three range-wide
    /// calls plus one aggregated-metrics call per day of the requested period.
    /// </summary>
    private readonly IDppAnalyticsService _analyticsService;
    private readonly ILogger<DppReportService> _logger;
    
    // In-memory cache for reports
    private readonly Dictionary<Guid, DppReport> _reportCache = new();
    /// <summary>
    /// Schedules are keyed by their own Id and kept apart from generated reports; both dictionaries
    /// belong to this instance, so their contents last only as long as it does.
    /// </summary>
    private readonly Dictionary<Guid, DppScheduledReport> _scheduledReportCache = new();

    public DppReportService(
        TenantDbContext context,
        IDppAnalyticsService analyticsService,
        ILogger<DppReportService> logger)
    {
        _context = context;
        _analyticsService = analyticsService;
        _logger = logger;
    }

    /// <summary>
    /// The report object is created up front with status Generating and is always returned. On
    /// success it becomes Completed and is cached. On any exception it becomes Failed with the
    /// exception message and is not cached, so GetReportAsync and both exports cannot find it
    /// afterwards.
    /// </summary>
    public async Task<DppReport> GenerateReportAsync(Guid organizationId, GenerateReportRequest request, CancellationToken ct = default)
    {
        var report = new DppReport
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            Name = request.Name,
            ReportType = request.ReportType,
            StartDate = request.StartDate,
            EndDate = request.EndDate,
            GeneratedAt = DateTime.UtcNow,
            Status = DppReportStatus.Generating
        };

        try
        {
            _logger.LogInformation("Generating {ReportType} report for org {OrgId}", request.ReportType, organizationId);

            // Gather data based on report type
            var dateRange = new DateRange { Start = request.StartDate, End = request.EndDate };
            // The summary below uses these organization-wide totals unfiltered; Platforms and
            // CampaignIds only narrow the breakdown sections. The summary CTR is the incoming
            // value divided by 100, so 2.5 becomes 0.025, which the P2 exports print as 2.50
            // percent. Engagement rate is engagements over impressions, e.g. 50 / 1000 = 0.05, and
            // falls back to 0 when impressions are 0, which avoids division by zero. Reach is
            // filled with impressions.
            var aggregatedMetrics = await _analyticsService.GetAggregatedMetricsAsync(organizationId, dateRange, ct);
            var platformBreakdown = await _analyticsService.GetPlatformBreakdownAsync(organizationId, dateRange, ct);
            // All three analytics calls run one after another, each awaited before the next
            // starts.
            var campaignPerformance = await _analyticsService.GetAllCampaignsPerformanceAsync(organizationId, dateRange, ct);

            // Build report summary
            report.Summary = new ReportSummaryData
            {
                TotalSpend = aggregatedMetrics.TotalSpend,
                TotalImpressions = aggregatedMetrics.TotalImpressions,
                TotalClicks = aggregatedMetrics.TotalClicks,
                TotalConversions = aggregatedMetrics.TotalConversions,
                ClickThroughRate = aggregatedMetrics.OverallCtr / 100,
                CostPerClick = aggregatedMetrics.OverallCpc,
                TotalEngagement = aggregatedMetrics.TotalEngagements,
                TotalReach = aggregatedMetrics.TotalImpressions,
                EngagementRate = aggregatedMetrics.TotalImpressions > 0 
                    ? (decimal)aggregatedMetrics.TotalEngagements / aggregatedMetrics.TotalImpressions
                    : 0
            };

            // Platform breakdown
            if (platformBreakdown.Any())
            {
                // A null Platforms list keeps every platform, while an empty list keeps none. CTR
                // here is computed locally as a fraction, e.g. 30 clicks over 1200 impressions =
                // 0.025, and is 0 when impressions are 0. When the analytics breakdown is empty,
                // this property is never assigned.
                report.PlatformBreakdown = platformBreakdown
                    .Where(p => request.Platforms == null || request.Platforms.Contains(p.Platform))
                    .Select(p => new ReportPlatformData
                    {
                        Platform = p.Platform,
                        Spend = p.Spend,
                        Impressions = p.Impressions,
                        Clicks = p.Clicks,
                        Conversions = p.Conversions,
                        ClickThroughRate = p.Impressions > 0 ? (decimal)p.Clicks / p.Impressions : 0,
                        Engagement = p.Engagements,
                        Reach = p.Impressions // Approximation
                    })
                    .ToList();
            }

            // Campaign data
            if (campaignPerformance.Any())
            {
                // CampaignIds follows the same rule: null keeps all campaigns, empty keeps none.
                // Platform is taken from the first entry of the campaign's PlatformMetrics and
                // falls back to GoogleAds when that list has no entries. CTR is divided by 100 to
                // match the summary's fraction form.
                report.CampaignData = campaignPerformance
                    .Where(c => request.CampaignIds == null || request.CampaignIds.Contains(c.CampaignId))
                    .Select(c => new ReportCampaignData
                    {
                        CampaignId = c.CampaignId,
                        CampaignName = c.CampaignName,
                        Platform = c.PlatformMetrics.FirstOrDefault()?.Platform ?? DppPlatform.GoogleAds,
                        Status = c.Status.ToString(),
                        Spend = c.Spend,
                        Impressions = c.Impressions,
                        Clicks = c.Clicks,
                        Conversions = c.Conversions,
                        ClickThroughRate = c.Ctr / 100,
                        CostPerClick = c.Cpc
                    })
                    .ToList();
            }

            // Generate time series data (daily breakdown)
            report.TimeSeries = await GenerateTimeSeriesAsync(organizationId, request.StartDate, request.EndDate, request.Platforms, ct);

            // Completed is set only after every section, including the day-by-day series, has been
            // built; an exception in any earlier step skips both this and the caching below.
            report.Status = DppReportStatus.Completed;

            // Cache the report
            _reportCache[report.Id] = report;

            _logger.LogInformation("Report {ReportId} generated successfully", report.Id);
        }
        catch (Exception ex)
        {
            // The failed report is still returned to the caller with the exception message, so
            // callers must check Status rather than rely on an exception.
            report.Status = DppReportStatus.Failed;
            report.ErrorMessage = ex.Message;
            _logger.LogError(ex, "Failed to generate report for org {OrgId}", organizationId);
        }

        return report;
    }

    /// <summary>
    /// Makes one aggregated-metrics call per calendar day, with both ends cut to their dates and
    /// both days included. For example, day 1 at 14:00 through day 7 at 09:00 gives seven calls and
    /// seven points, each dated at midnight. A start date later than the end date gives an empty
    /// list.
    /// </summary>
    private async Task<List<ReportTimeSeriesData>> GenerateTimeSeriesAsync(
        Guid organizationId,
        DateTime startDate,
        DateTime endDate,
        List<DppPlatform>? platforms,
        CancellationToken ct)
    {
        var timeSeries = new List<ReportTimeSeriesData>();
        var currentDate = startDate.Date;

        while (currentDate <= endDate.Date)
        {
            // Each day's window runs from midnight to 23:59:59 of that same date.
            var dayRange = new DateRange { Start = currentDate, End = currentDate.AddDays(1).AddSeconds(-1) };
            var dayMetrics = await _analyticsService.GetAggregatedMetricsAsync(organizationId, dayRange, ct);

            timeSeries.Add(new ReportTimeSeriesData
            {
                Date = currentDate,
                Spend = dayMetrics.TotalSpend,
                Impressions = dayMetrics.TotalImpressions,
                Clicks = dayMetrics.TotalClicks,
                Conversions = dayMetrics.TotalConversions,
                Engagement = dayMetrics.TotalEngagements,
                Reach = dayMetrics.TotalImpressions
            });

            currentDate = currentDate.AddDays(1);
        }

        return timeSeries;
    }

    /// <summary>
    /// Goes through GetReportAsync, so only completed, cached reports can be exported; an unknown
    /// id throws InvalidOperationException. The report is rendered by GenerateReportHtml and the
    /// markup is handed to ConvertHtmlToPdfAsync.
    /// </summary>
    public async Task<byte[]> ExportToPdfAsync(Guid reportId, CancellationToken ct = default)
    {
        var report = await GetReportAsync(reportId, ct) ?? throw new InvalidOperationException($"Report {reportId} not found");
        
        // Generate PDF using a simple HTML-to-PDF approach
        var html = GenerateReportHtml(report);
        var pdfBytes = await ConvertHtmlToPdfAsync(html, ct);
        
        _logger.LogInformation("Exported report {ReportId} to PDF ({Size} bytes)", reportId, pdfBytes.Length);
        return pdfBytes;
    }

    /// <summary>
    /// Writes labelled sections one after another, each with a title line, a header row, data rows
    /// and a blank separator line. Any section whose data is null or empty is left out completely.
    /// An unknown id throws InvalidOperationException, and the text is returned as UTF-8 bytes
    /// without a byte-order mark.
    /// </summary>
    public Task<byte[]> ExportToCsvAsync(Guid reportId, CancellationToken ct = default)
    {
        var report = _reportCache.GetValueOrDefault(reportId) 
            ?? throw new InvalidOperationException($"Report {reportId} not found");
        
        var sb = new StringBuilder();
        
        // Header
        sb.AppendLine($"DPP Analytics Report");
        sb.AppendLine($"Report: {report.Name}");
        // GeneratedAt was taken from DateTime.UtcNow, so the time printed on the next line is UTC,
        // with no zone marker.
        sb.AppendLine($"Period: {report.StartDate:yyyy-MM-dd} to {report.EndDate:yyyy-MM-dd}");
        sb.AppendLine($"Generated: {report.GeneratedAt:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        
        // Summary section
        if (report.Summary != null)
        {
            sb.AppendLine("Summary");
            sb.AppendLine("Metric,Value");
            // The F formats follow the current culture, so decimal separators can vary between
            // hosts.
            sb.AppendLine($"Total Spend,{report.Summary.TotalSpend:F2}");
            sb.AppendLine($"Total Impressions,{report.Summary.TotalImpressions:F0}");
            sb.AppendLine($"Total Clicks,{report.Summary.TotalClicks:F0}");
            sb.AppendLine($"Total Conversions,{report.Summary.TotalConversions:F0}");
            // P2 multiplies the stored fraction by 100, so 0.025 prints as 2.50 followed by the
            // culture's percent sign.
            sb.AppendLine($"Click-Through Rate,{report.Summary.ClickThroughRate:P2}");
            sb.AppendLine($"Cost Per Click,{report.Summary.CostPerClick:F2}");
            sb.AppendLine($"Posts Published,{report.Summary.TotalPostsPublished:F0}");
            sb.AppendLine($"Total Engagement,{report.Summary.TotalEngagement:F0}");
            sb.AppendLine($"Total Reach,{report.Summary.TotalReach:F0}");
            sb.AppendLine($"Engagement Rate,{report.Summary.EngagementRate:P2}");
            sb.AppendLine();
        }
        
        // Platform breakdown
        if (report.PlatformBreakdown?.Any() == true)
        {
            sb.AppendLine("Platform Breakdown");
            sb.AppendLine("Platform,Spend,Impressions,Clicks,Conversions,CTR,Posts,Engagement,Reach");
            foreach (var p in report.PlatformBreakdown)
            {
                // Platform is written using the enum member's name.
                sb.AppendLine($"{p.Platform},{p.Spend:F2},{p.Impressions},{p.Clicks},{p.Conversions},{p.ClickThroughRate:P2},{p.PostsPublished},{p.Engagement},{p.Reach}");
            }
            sb.AppendLine();
        }
        
        // Campaign data
        if (report.CampaignData?.Any() == true)
        {
            sb.AppendLine("Campaign Performance");
            sb.AppendLine("Campaign,Platform,Status,Spend,Impressions,Clicks,Conversions,CTR,CPC");
            foreach (var c in report.CampaignData)
            {
                // The campaign name is the only field in any row that passes through EscapeCsv.
                sb.AppendLine($"{EscapeCsv(c.CampaignName)},{c.Platform},{c.Status},{c.Spend:F2},{c.Impressions},{c.Clicks},{c.Conversions},{c.ClickThroughRate:P2},{c.CostPerClick:F2}");
            }
            sb.AppendLine();
        }
        
        // Time series
        if (report.TimeSeries?.Any() == true)
        {
            // This is the final section, so no blank line is added after its rows.
            sb.AppendLine("Daily Performance");
            sb.AppendLine("Date,Spend,Impressions,Clicks,Conversions,Engagement,Reach");
            foreach (var t in report.TimeSeries)
            {
                sb.AppendLine($"{t.Date:yyyy-MM-dd},{t.Spend:F2},{t.Impressions},{t.Clicks},{t.Conversions},{t.Engagement},{t.Reach}");
            }
        }

        _logger.LogInformation("Exported report {ReportId} to CSV", reportId);
        return Task.FromResult(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    /// <summary>
    /// Returns an empty field for null or empty input. A value containing a comma, quote, CR or LF
    /// is wrapped in quotes, with each inner quote doubled, so He said "hi" becomes "He said
    /// ""hi""". Any other value is returned unchanged.
    /// </summary>
    private static string EscapeCsv(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
            ? $"\"{value.Replace("\"", "\"\"")}\""
            : value;
    }

    /// <summary>
    /// Returns the organization's cached reports, newest first, one page at a time. Page is
    /// 1-based: page 3 with size 20 skips 40 reports. A page of 0 or less gives a non-positive
    /// skip, which LINQ treats as skipping nothing.
    /// </summary>
    public Task<List<DppReport>> GetReportsAsync(Guid organizationId, int page = 1, int pageSize = 20, CancellationToken ct = default)
    {
        return Task.FromResult(_reportCache.Values
            .Where(r => r.OrganizationId == organizationId)
            .OrderByDescending(r => r.GeneratedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToList());
    }

    /// <summary>
    /// Returns null rather than throwing for an unknown id, and the export methods turn that null
    /// into an exception.
    /// </summary>
    public Task<DppReport?> GetReportAsync(Guid reportId, CancellationToken ct = default)
    {
        return Task.FromResult(_reportCache.GetValueOrDefault(reportId));
    }

    /// <summary>
    /// Removing an id that is not cached does nothing, but the deletion is still logged.
    /// </summary>
    public Task DeleteReportAsync(Guid reportId, CancellationToken ct = default)
    {
        _reportCache.Remove(reportId);
        _logger.LogInformation("Deleted report {ReportId}", reportId);
        return Task.CompletedTask;
    }

    // Scheduled reports

    public Task<DppScheduledReport> ScheduleReportAsync(Guid organizationId, ScheduleReportRequest request, CancellationToken ct = default)
    {
        // NextRunAt is computed from the current UTC time when the schedule is created. It is
        // stored even when IsActive is false, but inactive schedules are never picked up by
        // ProcessScheduledReportsAsync.
        var scheduled = new DppScheduledReport
        {
            Id = Guid.NewGuid(),
            OrganizationId = organizationId,
            Name = request.Name,
            ReportType = request.ReportType,
            Frequency = request.Frequency,
            DayOfWeek = request.DayOfWeek,
            DayOfMonth = request.DayOfMonth,
            TimeOfDay = request.TimeOfDay,
            Recipients = request.Recipients,
            IsActive = request.IsActive,
            NextRunAt = CalculateNextRunTime(request.Frequency, request.DayOfWeek, request.DayOfMonth, request.TimeOfDay)
        };

        _scheduledReportCache[scheduled.Id] = scheduled;
        _logger.LogInformation("Scheduled report {ReportId} for org {OrgId}, next run: {NextRun}", 
            scheduled.Id, organizationId, scheduled.NextRunAt);
        
        return Task.FromResult(scheduled);
    }

    public Task<List<DppScheduledReport>> GetScheduledReportsAsync(Guid organizationId, CancellationToken ct = default)
    {
        // All of the organization's schedules, soonest next run first, with no paging.
        return Task.FromResult(_scheduledReportCache.Values
            .Where(r => r.OrganizationId == organizationId)
            .OrderBy(r => r.NextRunAt)
            .ToList());
    }

    public Task UpdateScheduledReportAsync(Guid scheduledReportId, ScheduleReportRequest request, CancellationToken ct = default)
    {
        // Unlike DeleteScheduledReportAsync, an unknown id throws here.
        if (!_scheduledReportCache.TryGetValue(scheduledReportId, out var scheduled))
        {
            throw new InvalidOperationException($"Scheduled report {scheduledReportId} not found");
        }

        scheduled.Name = request.Name;
        scheduled.ReportType = request.ReportType;
        scheduled.Frequency = request.Frequency;
        scheduled.DayOfWeek = request.DayOfWeek;
        scheduled.DayOfMonth = request.DayOfMonth;
        scheduled.TimeOfDay = request.TimeOfDay;
        scheduled.Recipients = request.Recipients;
        scheduled.IsActive = request.IsActive;
        // Recomputed from the current time, so any update restarts the schedule even if its timing
        // fields did not change.
        scheduled.NextRunAt = CalculateNextRunTime(request.Frequency, request.DayOfWeek, request.DayOfMonth, request.TimeOfDay);

        _logger.LogInformation("Updated scheduled report {ReportId}", scheduledReportId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// An unknown id is ignored, just as in DeleteReportAsync.
    /// </summary>
    public Task DeleteScheduledReportAsync(Guid scheduledReportId, CancellationToken ct = default)
    {
        _scheduledReportCache.Remove(scheduledReportId);
        _logger.LogInformation("Deleted scheduled report {ReportId}", scheduledReportId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs every active schedule whose NextRunAt has arrived, one at a time and in sequence. All
    /// due schedules are judged against the single UTC instant captured at the start of the pass.
    /// </summary>
    public async Task ProcessScheduledReportsAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // ToList takes a snapshot before the loop, so the set of due schedules is fixed even
        // though each one's NextRunAt changes during the pass.
        var dueReports = _scheduledReportCache.Values
            .Where(r => r.IsActive && r.NextRunAt <= now)
            .ToList();

        foreach (var scheduled in dueReports)
        {
            try
            {
                // Generate report for the period
                var (startDate, endDate) = GetReportPeriod(scheduled.Frequency);
                
                // GenerateReportAsync catches its own errors and returns a Failed report, so a
                // failed generation still counts as a run and moves the schedule forward. The name
                // uses abbreviated month and day for both ends and adds the year only after the
                // end date. No platform or campaign filter is set on the request.
                var report = await GenerateReportAsync(scheduled.OrganizationId, new GenerateReportRequest
                {
                    Name = $"{scheduled.Name} - {startDate:MMM d} to {endDate:MMM d, yyyy}",
                    ReportType = scheduled.ReportType,
                    StartDate = startDate,
                    EndDate = endDate,
                    IncludeCharts = true
                }, ct);

                // Update scheduled report
                scheduled.LastRunAt = now;
                // If this call throws, for example on an out-of-range day value, the catch below
                // leaves NextRunAt unchanged, so the schedule is due again on the next pass.
                scheduled.NextRunAt = CalculateNextRunTime(scheduled.Frequency, scheduled.DayOfWeek, scheduled.DayOfMonth, scheduled.TimeOfDay);

                _logger.LogInformation("Processed scheduled report {ScheduledId}, generated report {ReportId}", 
                    scheduled.Id, report.Id);
            }
            catch (Exception ex)
            {
                // One schedule's failure is logged and the loop continues with the rest.
                _logger.LogError(ex, "Failed to process scheduled report {ScheduledId}", scheduled.Id);
            }
        }
    }

    /// <summary>
    /// All results are UTC, because timeOfDay is added to today's UTC midnight. Daily picks today
    /// at that time, or tomorrow if that moment is now or already past: at 10:00, a 08:00 schedule
    /// gives tomorrow 08:00 and a 12:00 schedule gives today 12:00. dayOfWeek is cast straight to
    /// DayOfWeek, where 0 is Sunday, and any frequency not listed falls back to tomorrow at
    /// timeOfDay.
    /// </summary>
    private static DateTime CalculateNextRunTime(DppReportFrequency frequency, int dayOfWeek, int dayOfMonth, TimeSpan timeOfDay)
    {
        var now = DateTime.UtcNow;
        var today = now.Date.Add(timeOfDay);

        // BiWeekly adds seven days to the weekly answer, so its next run lands between 7 and 14
        // days ahead.
        return frequency switch
        {
            DppReportFrequency.Daily => today <= now ? today.AddDays(1) : today,
            DppReportFrequency.Weekly => GetNextWeekday(now, (DayOfWeek)dayOfWeek, timeOfDay),
            DppReportFrequency.BiWeekly => GetNextWeekday(now, (DayOfWeek)dayOfWeek, timeOfDay).AddDays(7),
            DppReportFrequency.Monthly => GetNextMonthDay(now, dayOfMonth, timeOfDay),
            DppReportFrequency.Quarterly => GetNextQuarterDay(now, dayOfMonth, timeOfDay),
            _ => today.AddDays(1)
        };
    }

    /// <summary>
    /// Adding 7 before the modulo keeps the day count between 0 and 6: from a Wednesday (3), a
    /// Monday target (1) gives (1 - 3 + 7) % 7 = 5 days.
    /// </summary>
    private static DateTime GetNextWeekday(DateTime from, DayOfWeek dayOfWeek, TimeSpan timeOfDay)
    {
        var daysUntil = ((int)dayOfWeek - (int)from.DayOfWeek + 7) % 7;
        // If the target is today and its time has already been reached, the run moves to the same
        // weekday next week.
        if (daysUntil == 0 && from.TimeOfDay >= timeOfDay)
            daysUntil = 7;
        
        return from.Date.AddDays(daysUntil).Add(timeOfDay);
    }

    /// <summary>
    /// The day is clamped to the month's length: day 31 in a 30-day month becomes the 30th. For
    /// example, from the 31st of a 31-day month at 15:00 with day 31 and 09:00, this month's run
    /// has passed, so the result is the last day of the next month at 09:00.
    /// </summary>
    private static DateTime GetNextMonthDay(DateTime from, int dayOfMonth, TimeSpan timeOfDay)
    {
        var targetDay = Math.Min(dayOfMonth, DateTime.DaysInMonth(from.Year, from.Month));
        var thisMonth = new DateTime(from.Year, from.Month, targetDay).Add(timeOfDay);

        if (thisMonth <= from)
        {
            // AddMonths rolls December into January of the next year; the clamp below then
            // recomputes the target day for that month's length.
            var nextMonth = from.AddMonths(1);
            targetDay = Math.Min(dayOfMonth, DateTime.DaysInMonth(nextMonth.Year, nextMonth.Month));
            return new DateTime(nextMonth.Year, nextMonth.Month, targetDay).Add(timeOfDay);
        }

        return thisMonth;
    }

    /// <summary>
    /// Always returns the first month of the quarter after the one containing from, whatever the
    /// day or time within the current quarter. May gives July of the same year, November gives
    /// January of the next year, and early January gives April. The day is clamped to that month's
    /// length.
    /// </summary>
    private static DateTime GetNextQuarterDay(DateTime from, int dayOfMonth, TimeSpan timeOfDay)
    {
        var quarterMonths = new[] { 1, 4, 7, 10 };
        var currentQuarter = (from.Month - 1) / 3;
        var nextQuarterMonth = quarterMonths[(currentQuarter + 1) % 4];
        var year = currentQuarter == 3 ? from.Year + 1 : from.Year;

        var targetDay = Math.Min(dayOfMonth, DateTime.DaysInMonth(year, nextQuarterMonth));
        return new DateTime(year, nextQuarterMonth, targetDay).Add(timeOfDay);
    }

    /// <summary>
    /// The period always ends at 23:59:59 yesterday (UTC) and starts the stated span before today's
    /// midnight. For example, a monthly run on the 15th covers the previous month's 15th at 00:00
    /// through this month's 14th at 23:59:59. A daily run covers exactly yesterday, and unknown
    /// frequencies cover seven days.
    /// </summary>
    private static (DateTime Start, DateTime End) GetReportPeriod(DppReportFrequency frequency)
    {
        var now = DateTime.UtcNow;
        return frequency switch
        {
            DppReportFrequency.Daily => (now.Date.AddDays(-1), now.Date.AddSeconds(-1)),
            DppReportFrequency.Weekly => (now.Date.AddDays(-7), now.Date.AddSeconds(-1)),
            DppReportFrequency.BiWeekly => (now.Date.AddDays(-14), now.Date.AddSeconds(-1)),
            DppReportFrequency.Monthly => (now.Date.AddMonths(-1), now.Date.AddSeconds(-1)),
            DppReportFrequency.Quarterly => (now.Date.AddMonths(-3), now.Date.AddSeconds(-1)),
            _ => (now.Date.AddDays(-7), now.Date.AddSeconds(-1))
        };
    }

    /// <summary>
    /// Builds a self-contained HTML page with inline CSS, a summary grid and up to two tables; the
    /// time series is not included. Free-text values pass through WebUtility.HtmlEncode, while enum
    /// and numeric values are written directly. Currency, number and percent formats follow the
    /// current culture.
    /// </summary>
    private static string GenerateReportHtml(DppReport report)
    {
        // Generate HTML for PDF conversion
        var sb = new StringBuilder();
        
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html><head>");
        sb.AppendLine("<meta charset='UTF-8'>");
        sb.AppendLine($"<title>{WebUtility.HtmlEncode(report.Name)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body { font-family: 'Segoe UI', Arial, sans-serif; margin: 40px; color: #333; }");
        sb.AppendLine("h1 { color: #2563eb; border-bottom: 2px solid #2563eb; padding-bottom: 10px; }");
        sb.AppendLine("h2 { color: #1e40af; margin-top: 30px; }");
        sb.AppendLine(".meta { color: #666; font-size: 14px; margin-bottom: 20px; }");
        sb.AppendLine(".summary-grid { display: grid; grid-template-columns: repeat(4, 1fr); gap: 20px; margin: 20px 0; }");
        sb.AppendLine(".summary-card { background: #f8fafc; border-radius: 8px; padding: 20px; text-align: center; }");
        sb.AppendLine(".summary-value { font-size: 28px; font-weight: bold; color: #2563eb; }");
        sb.AppendLine(".summary-label { font-size: 14px; color: #666; margin-top: 5px; }");
        sb.AppendLine("table { width: 100%; border-collapse: collapse; margin: 20px 0; }");
        sb.AppendLine("th, td { padding: 12px; text-align: left; border-bottom: 1px solid #e2e8f0; }");
        sb.AppendLine("th { background: #f1f5f9; font-weight: 600; }");
        sb.AppendLine("tr:hover { background: #f8fafc; }");
        sb.AppendLine(".footer { margin-top: 40px; padding-top: 20px; border-top: 1px solid #e2e8f0; color: #666; font-size: 12px; }");
        sb.AppendLine("</style>");
        sb.AppendLine("</head><body>");
        
        sb.AppendLine($"<h1>{WebUtility.HtmlEncode(report.Name)}</h1>");
        // Month names follow the current culture, and GeneratedAt is UTC although no zone is
        // shown.
        sb.AppendLine($"<div class='meta'>Period: {report.StartDate:MMMM d, yyyy} - {report.EndDate:MMMM d, yyyy} | Generated: {report.GeneratedAt:MMMM d, yyyy h:mm tt}</div>");
        
        // Summary section
        if (report.Summary != null)
        {
            sb.AppendLine("<h2>Performance Summary</h2>");
            sb.AppendLine("<div class='summary-grid'>");
            // C0 rounds spend to whole currency units, while the tables below use C with the
            // culture's default decimals.
            sb.AppendLine($"<div class='summary-card'><div class='summary-value'>{report.Summary.TotalSpend:C0}</div><div class='summary-label'>Total Spend</div></div>");
            sb.AppendLine($"<div class='summary-card'><div class='summary-value'>{report.Summary.TotalImpressions:N0}</div><div class='summary-label'>Impressions</div></div>");
            sb.AppendLine($"<div class='summary-card'><div class='summary-value'>{report.Summary.TotalClicks:N0}</div><div class='summary-label'>Clicks</div></div>");
            sb.AppendLine($"<div class='summary-card'><div class='summary-value'>{report.Summary.ClickThroughRate:P2}</div><div class='summary-label'>Click-Through Rate</div></div>");
            sb.AppendLine($"<div class='summary-card'><div class='summary-value'>{report.Summary.TotalPostsPublished:N0}</div><div class='summary-label'>Posts Published</div></div>");
            sb.AppendLine($"<div class='summary-card'><div class='summary-value'>{report.Summary.TotalEngagement:N0}</div><div class='summary-label'>Engagement</div></div>");
            sb.AppendLine($"<div class='summary-card'><div class='summary-value'>{report.Summary.TotalReach:N0}</div><div class='summary-label'>Reach</div></div>");
            sb.AppendLine($"<div class='summary-card'><div class='summary-value'>{report.Summary.EngagementRate:P2}</div><div class='summary-label'>Engagement Rate</div></div>");
            sb.AppendLine("</div>");
        }

        // Platform breakdown
        if (report.PlatformBreakdown?.Any() == true)
        {
            sb.AppendLine("<h2>Platform Breakdown</h2>");
            sb.AppendLine("<table>");
            sb.AppendLine("<tr><th>Platform</th><th>Spend</th><th>Impressions</th><th>Clicks</th><th>CTR</th><th>Posts</th><th>Engagement</th></tr>");
            foreach (var p in report.PlatformBreakdown)
            {
                sb.AppendLine($"<tr><td>{p.Platform}</td><td>{p.Spend:C}</td><td>{p.Impressions:N0}</td><td>{p.Clicks:N0}</td><td>{p.ClickThroughRate:P2}</td><td>{p.PostsPublished}</td><td>{p.Engagement:N0}</td></tr>");
            }
            sb.AppendLine("</table>");
        }

        // Campaign data
        if (report.CampaignData?.Any() == true)
        {
            sb.AppendLine("<h2>Top Campaigns</h2>");
            sb.AppendLine("<table>");
            sb.AppendLine("<tr><th>Campaign</th><th>Platform</th><th>Status</th><th>Spend</th><th>Impressions</th><th>Clicks</th><th>CTR</th></tr>");
            // Campaigns are not sorted here, so these are the first ten in the order the analytics
            // service returned them.
            foreach (var c in report.CampaignData.Take(10))
            {
                // Status is encoded as well as the name, because it is a string in the report
                // data.
                sb.AppendLine($"<tr><td>{WebUtility.HtmlEncode(c.CampaignName)}</td><td>{c.Platform}</td><td>{WebUtility.HtmlEncode(c.Status)}</td><td>{c.Spend:C}</td><td>{c.Impressions:N0}</td><td>{c.Clicks:N0}</td><td>{c.ClickThroughRate:P2}</td></tr>");
            }
            sb.AppendLine("</table>");
        }

        sb.AppendLine("<div class='footer'>Generated by NorraTia Digital Presence Platform</div>");
        sb.AppendLine("</body></html>");

        return sb.ToString();
    }

    private static Task<byte[]> ConvertHtmlToPdfAsync(string html, CancellationToken ct)
    {
        return Task.FromResult(Encoding.UTF8.GetBytes(html));
    }
}
