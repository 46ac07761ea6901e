/*
 * Computes NPS and CSAT summary figures and optional trend series for survey responses in a date
 * window. HandleAsync loads the matching non-deleted responses into memory once and does every
 * count, percentage and average in memory. The same NPS and CSAT lists feed the trend step, where
 * CalculateTrend buckets them by day or by ISO week and scores each bucket with CalculateScore.
 * The two week helpers map responses to a week key and a week key back to that week's Monday.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Feedback;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Handler for <see cref="GetSurveyAnalyticsQuery"/>.
/// Calculates NPS and CSAT metrics and trends from survey responses.
/// </summary>
public class GetSurveyAnalyticsQueryHandler : IQueryHandler<GetSurveyAnalyticsQuery, GetSurveyAnalyticsResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetSurveyAnalyticsQueryHandler> _logger;

    public GetSurveyAnalyticsQueryHandler(
        IApplicationDbContext context,
        ILogger<GetSurveyAnalyticsQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<GetSurveyAnalyticsResult> HandleAsync(
        GetSurveyAnalyticsQuery query,
        CancellationToken cancellationToken)
    {
        try
        {
            // With no bounds given, the window is the last 90 days up to now. Both ends are
            // inclusive in the filter below.
            var fromDate = query.FromDate ?? DateTime.UtcNow.AddDays(-90);
            var toDate = query.ToDate ?? DateTime.UtcNow;

            // Build base query
            var baseQuery = query.IncludeAllOrganizations
                ? _context.SurveyResponses.IgnoreQueryFilters().AsNoTracking().Where(r => r.DeletedAt == null && r.CreatedAt >= fromDate && r.CreatedAt <= toDate)
                : _context.SurveyResponses.AsNoTracking().Where(r => r.DeletedAt == null && r.CreatedAt >= fromDate && r.CreatedAt <= toDate);

            // Filter by organization if specified
            if (query.OrganizationId.HasValue)
            {
                // This applies on top of either branch, so one organization can be selected even
                // when global query filters are ignored.
                baseQuery = baseQuery.Where(r => r.OrganizationId == query.OrganizationId.Value);
            }

            // From here on every calculation works on this in-memory list, so the database is
            // queried once per request.
            var responses = await baseQuery.ToListAsync(cancellationToken);

            // Basic counts
            var totalResponses = responses.Count(r => !r.WasDismissed);
            // Dismissed rows count only here and in the response rate. Every score and trend uses
            // only non-dismissed rows.
            var totalDismissals = responses.Count(r => r.WasDismissed);

            // NPS calculations
            var npsResponses = responses.Where(r => r.SurveyType == "nps" && !r.WasDismissed).ToList();
            NpsResultDto? npsResult = null;
            if (npsResponses.Any())
            {
                // Scores of 9–10 count as promoters, 7–8 as passives and 0–6 as detractors. For
                // example, 10 responses with 5 promoters and 2 detractors give 50.0% − 20.0% = NPS
                // 30.0.
                var promoters = npsResponses.Count(r => r.Score >= 9);
                var passives = npsResponses.Count(r => r.Score >= 7 && r.Score <= 8);
                var detractors = npsResponses.Count(r => r.Score <= 6);
                var totalNps = npsResponses.Count;

                npsResult = new NpsResultDto
                {
                    ResponseCount = totalNps,
                    PromoterCount = promoters,
                    PassiveCount = passives,
                    DetractorCount = detractors,
                    PromoterPercentage = totalNps > 0 ? Math.Round((decimal)promoters / totalNps * 100, 1) : 0,
                    PassivePercentage = totalNps > 0 ? Math.Round((decimal)passives / totalNps * 100, 1) : 0,
                    DetractorPercentage = totalNps > 0 ? Math.Round((decimal)detractors / totalNps * 100, 1) : 0,
                    Score = totalNps > 0 ? Math.Round(((decimal)promoters / totalNps - (decimal)detractors / totalNps) * 100, 1) : 0,
                    FromDate = fromDate,
                    ToDate = toDate
                };
            }

            // CSAT calculations
            var csatResponses = responses.Where(r => r.SurveyType == "csat" && !r.WasDismissed).ToList();
            CsatResultDto? csatResult = null;
            if (csatResponses.Any())
            {
                // Scores of 4 and above count as satisfied, 3 as neutral and 2 and below as
                // dissatisfied. For example, the scores 5, 4, 3, 2 give an average of 3.50 and
                // 50.0% satisfied.
                var satisfied = csatResponses.Count(r => r.Score >= 4);
                var neutral = csatResponses.Count(r => r.Score == 3);
                var dissatisfied = csatResponses.Count(r => r.Score <= 2);
                var totalCsat = csatResponses.Count;

                csatResult = new CsatResultDto
                {
                    ResponseCount = totalCsat,
                    AverageScore = Math.Round((decimal)csatResponses.Average(r => r.Score), 2),
                    SatisfiedCount = satisfied,
                    NeutralCount = neutral,
                    DissatisfiedCount = dissatisfied,
                    SatisfiedPercentage = totalCsat > 0 ? Math.Round((decimal)satisfied / totalCsat * 100, 1) : 0,
                    FromDate = fromDate,
                    ToDate = toDate
                };
            }

            // The response rate is non-dismissed over all loaded rows. For example, 30 answered
            // and 10 dismissed give 75.0.
            var analytics = new SurveyAnalyticsDto
            {
                Nps = npsResult,
                Csat = csatResult,
                TotalResponses = totalResponses,
                TotalDismissals = totalDismissals,
                ResponseRate = totalResponses + totalDismissals > 0
                    ? Math.Round((decimal)totalResponses / (totalResponses + totalDismissals) * 100, 1)
                    : 0
            };

            // Calculate trends if requested
            if (query.IncludeTrends)
            {
                // Each trend gets a list already limited to one survey type, so CalculateScore can
                // read the type from a group's first element.
                analytics.NpsTrend = CalculateTrend(npsResponses, fromDate, toDate);
                analytics.CsatTrend = CalculateTrend(csatResponses, fromDate, toDate);
            }

            return new GetSurveyAnalyticsResult
            {
                IsSuccess = true,
                Analytics = analytics
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, ends up here. The caller gets a failed result
            // with a generic message instead of the exception.
            _logger.LogError(ex, "Error getting survey analytics");
            return new GetSurveyAnalyticsResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while calculating survey analytics"
            };
        }
    }

    /// <summary>
    /// Returns one point per non-empty bucket, in date order. Periods without responses produce no
    /// point.
    /// </summary>
    private static List<SurveyTrendPointDto> CalculateTrend(
        List<SurveyResponse> responses,
        DateTime fromDate,
        DateTime toDate)
    {
        var trend = new List<SurveyTrendPointDto>();

        // TimeSpan.Days counts whole days only, so a range of exactly 30 days plus some hours
        // still groups by day. The 90-day default groups by week.
        if ((toDate - fromDate).Days > 30)
        {
            // Group by week
            var grouped = responses
                .GroupBy(r => new
                {
                    Year = System.Globalization.ISOWeek.GetYear(r.CreatedAt),
                    Week = GetIso8601WeekOfYear(r.CreatedAt)
                })
                .OrderBy(g => g.Key.Year)
                .ThenBy(g => g.Key.Week);

            foreach (var group in grouped)
            {
                // The year comes from ISOWeek.GetYear, so days near New Year fall under the ISO
                // week-based year, which can differ from the calendar year.
                var date = FirstDateOfWeek(group.Key.Year, group.Key.Week);
                trend.Add(new SurveyTrendPointDto
                {
                    Date = date,
                    Score = CalculateScore(group.ToList()),
                    ResponseCount = group.Count()
                });
            }
        }
        else
        {
            // Group by day
            var grouped = responses
                .GroupBy(r => r.CreatedAt.Date)
                .OrderBy(g => g.Key);

            foreach (var group in grouped)
            {
                trend.Add(new SurveyTrendPointDto
                {
                    Date = group.Key,
                    Score = CalculateScore(group.ToList()),
                    ResponseCount = group.Count()
                });
            }
        }

        return trend;
    }

    /// <summary>
    /// An empty list yields 0. NPS uses the same promoter-minus-detractor formula as the summary.
    /// Any type other than "nps", compared case-insensitively, is averaged like CSAT to two
    /// decimals.
    /// </summary>
    private static decimal CalculateScore(List<SurveyResponse> responses)
    {
        if (!responses.Any())
            return 0;

        var surveyType = responses.First().SurveyType.ToLower();

        if (surveyType == "nps")
        {
            var promoters = responses.Count(r => r.Score >= 9);
            var detractors = responses.Count(r => r.Score <= 6);
            var total = responses.Count;
            return Math.Round(((decimal)promoters / total - (decimal)detractors / total) * 100, 1);
        }
        else // CSAT
        {
            return Math.Round((decimal)responses.Average(r => r.Score), 2);
        }
    }

    /// <summary>
    /// GetWeekOfYear with FirstFourDayWeek and Monday can differ from ISO numbering near year ends.
    /// Moving Monday to Wednesday forward three days lands on Thursday to Saturday of the same
    /// week, so the number follows that week's Thursday, as ISO weeks do.
    /// </summary>
    private static int GetIso8601WeekOfYear(DateTime date)
    {
        var day = System.Globalization.CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(date);
        if (day >= DayOfWeek.Monday && day <= DayOfWeek.Wednesday)
        {
            date = date.AddDays(3);
        }
        return System.Globalization.CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(
            date,
            System.Globalization.CalendarWeekRule.FirstFourDayWeek,
            DayOfWeek.Monday);
    }

    /// <summary>
    /// Returns the Monday that starts the given ISO week. Week 1 is the week holding the year's
    /// first Thursday.
    /// </summary>
    private static DateTime FirstDateOfWeek(int year, int weekOfYear)
    {
        var jan1 = new DateTime(year, 1, 1);
        // The offset can be negative. If January 1 is a Saturday, 4 − 6 = −2 moves back to the
        // Thursday two days earlier, in the previous calendar year.
        var daysOffset = DayOfWeek.Thursday - jan1.DayOfWeek;
        var firstThursday = jan1.AddDays(daysOffset);
        var cal = System.Globalization.CultureInfo.CurrentCulture.Calendar;
        var firstWeek = cal.GetWeekOfYear(firstThursday, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        var weekNum = weekOfYear;
        // When the first Thursday is already week 1, the week number becomes a zero-based offset.
        // Week 1 then adds 0 weeks, and week 3 adds 14 days.
        if (firstWeek == 1)
        {
            weekNum--;
        }
        var result = firstThursday.AddDays(weekNum * 7);
        // Going back three days from the Thursday reaches the Monday of the same week.
        return result.AddDays(-3);
    }
}
