/*
 * Builds a feedback dashboard summary from bug reports, feature requests, feature votes and survey
 * responses read through the application database context. Bug reports and survey responses can be
 * scoped to all organizations or to one organization. Feature requests and votes are read with
 * neither the organization filter nor IgnoreQueryFilters. The method counts and rates the rows,
 * then derives NPS and CSAT scores, daily trends for the last 30 days, a merged recent-activity
 * list and the top-weighted feature requests. Any exception is logged and returned as a failed
 * result rather than rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Feedback;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

public class GetFeedbackOverviewQueryHandler : IQueryHandler<GetFeedbackOverviewQuery, GetFeedbackOverviewResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<GetFeedbackOverviewQueryHandler> _logger;

    public GetFeedbackOverviewQueryHandler(
        IApplicationDbContext context,
        ILogger<GetFeedbackOverviewQueryHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Every statistic is computed in memory over lists that are loaded once, so each section below
    /// reads the same snapshot of data.
    /// </summary>
    public async Task<GetFeedbackOverviewResult> HandleAsync(GetFeedbackOverviewQuery query, CancellationToken cancellationToken)
    {
        try
        {
            // Each missing bound is defaulted on its own, giving a window of the last 90 days when
            // neither is given. The trend window is fixed at 30 days back from now, whatever the
            // query asks. Trends are drawn from the in-range lists, so a FromDate later than 30
            // days ago also cuts the trend short.
            var fromDate = query.FromDate ?? DateTime.UtcNow.AddDays(-90);
            var toDate = query.ToDate ?? DateTime.UtcNow;
            var trendFromDate = DateTime.UtcNow.AddDays(-30);

            // Get bug reports

            var bugReportsQuery = query.IncludeAllOrganizations
                ? _context.BugReports.IgnoreQueryFilters().AsNoTracking().Where(b => b.DeletedAt == null)
                : _context.BugReports.AsNoTracking().Where(b => b.DeletedAt == null);

            // This filter applies after either branch. With IncludeAllOrganizations the global
            // query filters are off, so OrganizationId is then the only organization restriction.
            if (query.OrganizationId.HasValue)
            {
                bugReportsQuery = bugReportsQuery.Where(b => b.OrganizationId == query.OrganizationId);
            }

            // All non-deleted bug reports are loaded, and the date range is applied in memory.
            // Both bounds are inclusive.
            var bugReports = await bugReportsQuery.ToListAsync(cancellationToken);
            var bugReportsInRange = bugReports.Where(b => b.CreatedAt >= fromDate && b.CreatedAt <= toDate).ToList();

            // Bug resolution stats
            var resolvedBugs = bugReportsInRange.Where(b => b.Status == "resolved" || b.Status == "closed").ToList();
            // UpdatedAt stands in for the resolution time. The guard is needed because Average
            // throws on an empty sequence. For example, a bug created on day 1 and last updated on
            // day 4 adds 3.0 days to the average.
            var averageResolutionDays = resolvedBugs.Any(b => b.UpdatedAt.HasValue)
                ? resolvedBugs.Where(b => b.UpdatedAt.HasValue)
                    .Average(b => (b.UpdatedAt!.Value - b.CreatedAt).TotalDays)
                : 0;

            // Get feature requests
            var featureRequests = await _context.FeatureRequests.AsNoTracking().Where(f => f.DeletedAt == null).ToListAsync(cancellationToken);
            // Only the trend and recent-activity sections use this in-range list. The overview
            // counts and top features use the full featureRequests list.
            var featureRequestsInRange = featureRequests.Where(f => f.CreatedAt >= fromDate && f.CreatedAt <= toDate).ToList();

            // Get feature votes
            var featureVotes = await _context.FeatureVotes.AsNoTracking().Where(v => v.DeletedAt == null).ToListAsync(cancellationToken);

            // Get survey responses

            var surveyQuery = query.IncludeAllOrganizations
                ? _context.SurveyResponses.IgnoreQueryFilters().AsNoTracking().Where(s => s.DeletedAt == null && s.CreatedAt >= fromDate && s.CreatedAt <= toDate)
                : _context.SurveyResponses.AsNoTracking().Where(s => s.DeletedAt == null && s.CreatedAt >= fromDate && s.CreatedAt <= toDate);

            if (query.OrganizationId.HasValue)
            {
                surveyQuery = surveyQuery.Where(s => s.OrganizationId == query.OrganizationId);
            }

            // Unlike bugs and features, surveys are date-filtered in the database query itself, so
            // every later survey statistic is already limited to the range.
            var surveyResponses = await surveyQuery.ToListAsync(cancellationToken);

            // NPS Score

            var npsResponses = surveyResponses.Where(s => s.SurveyType == "nps" && !s.WasDismissed).ToList();
            NpsResultDto? npsResult = null;
            if (npsResponses.Any())
            {
                // Scores of 9 or more count as promoters, 7 to 8 as passives, and 6 or less as
                // detractors. For example, 10 responses with 5 promoters and 2 detractors give 50%
                // minus 20%, a score of 30.0.
                var promoters = npsResponses.Count(r => r.Score >= 9);
                var passives = npsResponses.Count(r => r.Score >= 7 && r.Score <= 8);
                var detractors = npsResponses.Count(r => r.Score <= 6);
                var total = npsResponses.Count;

                npsResult = new NpsResultDto
                {
                    ResponseCount = total,
                    PromoterCount = promoters,
                    PassiveCount = passives,
                    DetractorCount = detractors,
                    PromoterPercentage = total > 0 ? Math.Round((decimal)promoters / total * 100, 1) : 0,
                    PassivePercentage = total > 0 ? Math.Round((decimal)passives / total * 100, 1) : 0,
                    DetractorPercentage = total > 0 ? Math.Round((decimal)detractors / total * 100, 1) : 0,
                    Score = total > 0 ? Math.Round(((decimal)promoters / total - (decimal)detractors / total) * 100, 1) : 0,
                    FromDate = fromDate,
                    ToDate = toDate
                };
            }

            // CSAT Score

            var csatResponses = surveyResponses.Where(s => s.SurveyType == "csat" && !s.WasDismissed).ToList();
            CsatResultDto? csatResult = null;
            if (csatResponses.Any())
            {
                // Scores of 4 or more count as satisfied, 3 as neutral, and 2 or less as
                // dissatisfied. For example, scores 5, 4, 3 and 1 give an AverageScore of 3.25 and
                // a SatisfiedPercentage of 50.0.
                var satisfied = csatResponses.Count(r => r.Score >= 4);
                var neutral = csatResponses.Count(r => r.Score == 3);
                var dissatisfied = csatResponses.Count(r => r.Score <= 2);
                var total = csatResponses.Count;

                csatResult = new CsatResultDto
                {
                    ResponseCount = total,
                    AverageScore = Math.Round((decimal)csatResponses.Average(r => r.Score), 2),
                    SatisfiedCount = satisfied,
                    NeutralCount = neutral,
                    DissatisfiedCount = dissatisfied,
                    SatisfiedPercentage = total > 0 ? Math.Round((decimal)satisfied / total * 100, 1) : 0,
                    FromDate = fromDate,
                    ToDate = toDate
                };
            }

            // Build daily trends (last 30 days)

            var bugTrend = bugReportsInRange
                .Where(b => b.CreatedAt >= trendFromDate)
                .GroupBy(b => b.CreatedAt.Date)
                .OrderBy(g => g.Key)
                .Select(g => new FeedbackTrendPointDto { Date = g.Key, Count = g.Count() })
                .ToList();

            // Points are grouped by the calendar date of CreatedAt. Days with no entries get no
            // point at all rather than a zero count.
            var featureTrend = featureRequestsInRange
                .Where(f => f.CreatedAt >= trendFromDate)
                .GroupBy(f => f.CreatedAt.Date)
                .OrderBy(g => g.Key)
                .Select(g => new FeedbackTrendPointDto { Date = g.Key, Count = g.Count() })
                .ToList();

            // Each day's score uses CalculateNpsScore on that day's non-dismissed NPS responses
            // alone.
            var npsTrend = npsResponses
                .Where(r => r.CreatedAt >= trendFromDate)
                .GroupBy(r => r.CreatedAt.Date)
                .OrderBy(g => g.Key)
                .Select(g => new SurveyTrendPointDto
                {
                    Date = g.Key,
                    ResponseCount = g.Count(),
                    Score = CalculateNpsScore(g.ToList())
                })
                .ToList();

            // Build recent activity

            var recentActivity = new List<RecentFeedbackItemDto>();

            // Each source contributes at most its 5 newest items before the merge. For example, 5
            // bugs, 5 features and 5 surveys make 15 items, and the newest 10 are kept below.
            recentActivity.AddRange(bugReportsInRange
                .OrderByDescending(b => b.CreatedAt)
                .Take(5)
                .Select(b => new RecentFeedbackItemDto
                {
                    Id = b.Id,
                    Type = "bug",
                    Title = b.Title,
                    Status = b.Status,
                    CreatedAt = b.CreatedAt
                }));

            recentActivity.AddRange(featureRequestsInRange
                .OrderByDescending(f => f.CreatedAt)
                .Take(5)
                .Select(f => new RecentFeedbackItemDto
                {
                    Id = f.Id,
                    Type = "feature",
                    Title = f.Title,
                    Status = f.Status,
                    CreatedAt = f.CreatedAt
                }));

            // Survey items carry a Score instead of a Status. Their title comes from the
            // upper-cased survey type, so "nps" becomes "NPS Response".
            recentActivity.AddRange(surveyResponses
                .Where(s => !s.WasDismissed)
                .OrderByDescending(s => s.CreatedAt)
                .Take(5)
                .Select(s => new RecentFeedbackItemDto
                {
                    Id = s.Id,
                    Type = "survey",
                    Title = $"{s.SurveyType.ToUpper()} Response",
                    Score = s.Score,
                    CreatedAt = s.CreatedAt
                }));

            // The merged list is re-sorted, because the three blocks were each sorted only within
            // themselves.
            recentActivity = recentActivity
                .OrderByDescending(a => a.CreatedAt)
                .Take(10)
                .ToList();

            // Top feature requests

            var topFeatures = featureRequests
                .OrderByDescending(f => f.WeightedScore)
                .Take(5)
                .Select(f => new FeatureRequestListDto
                {
                    Id = f.Id,
                    PublicId = f.PublicId,
                    Title = f.Title,
                    Category = f.Category,
                    Status = f.Status,
                    TotalVotes = f.TotalVotes,
                    WeightedScore = f.WeightedScore,
                    CreatedAt = f.CreatedAt
                })
                .ToList();

            // Calculate response rate

            var totalSurveys = surveyResponses.Count;
            // Dismissed surveys count toward the total but not as responses. For example, 8
            // non-dismissed out of 10 gives a rate of 80.0.
            var respondedSurveys = surveyResponses.Count(s => !s.WasDismissed);

            // The bug figures use the date-ranged list, while the feature figures use every
            // non-deleted request. TotalFeatureVotes sums VoteValue rather than counting rows, and
            // UniqueFeatureVoters counts distinct UserId values. The top features are the five
            // highest WeightedScore requests, taken from the full list.
            var overview = new FeedbackOverviewDto
            {
                TotalBugReports = bugReportsInRange.Count,
                OpenBugReports = bugReportsInRange.Count(b => b.Status == "open" || b.Status == "in_progress"),
                ResolvedBugReports = resolvedBugs.Count,
                CriticalBugReports = bugReportsInRange.Count(b => b.Severity == "critical"),
                BugResolutionRate = bugReportsInRange.Count > 0 ? Math.Round((decimal)resolvedBugs.Count / bugReportsInRange.Count * 100, 1) : 0,
                AverageBugResolutionDays = Math.Round(averageResolutionDays, 1),
                TotalFeatureRequests = featureRequests.Count,
                NewFeatureRequests = featureRequests.Count(f => f.Status == "new"),
                PlannedFeatureRequests = featureRequests.Count(f => f.Status == "planned" || f.Status == "in_progress"),
                ShippedFeatureRequests = featureRequests.Count(f => f.Status == "shipped"),
                TotalFeatureVotes = featureVotes.Sum(v => v.VoteValue),
                UniqueFeatureVoters = featureVotes.Select(v => v.UserId).Distinct().Count(),
                NpsScore = npsResult,
                CsatScore = csatResult,
                TotalSurveyResponses = respondedSurveys,
                SurveyResponseRate = totalSurveys > 0 ? Math.Round((decimal)respondedSurveys / totalSurveys * 100, 1) : 0,
                BugReportTrend = bugTrend,
                FeatureRequestTrend = featureTrend,
                NpsTrend = npsTrend,
                RecentActivity = recentActivity,
                TopFeatureRequests = topFeatures
            };

            return new GetFeedbackOverviewResult
            {
                IsSuccess = true,
                Overview = overview
            };
        }
        catch (Exception ex)
        {
            // The catch also takes OperationCanceledException, since it derives from Exception. A
            // cancelled call therefore returns this failure result with a generic message, and the
            // exception detail goes only to the log.
            _logger.LogError(ex, "Error getting feedback overview");
            return new GetFeedbackOverviewResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while fetching feedback overview"
            };
        }
    }

    /// <summary>
    /// This uses the same formula as the overall NPS block, applied to one day's responses.
    /// Passives only enlarge the denominator. For example, 1 promoter, 1 passive and 2 detractors
    /// give 25% minus 50%, a score of -25.0.
    /// </summary>
    private static decimal CalculateNpsScore(List<Domain.Entities.SurveyResponse> responses)
    {
        // Returning 0 here prevents a division by zero when total is 0.
        if (!responses.Any()) return 0;

        var promoters = responses.Count(r => r.Score >= 9);
        var detractors = responses.Count(r => r.Score <= 6);
        var total = responses.Count;

        return Math.Round(((decimal)promoters / total - (decimal)detractors / total) * 100, 1);
    }
}
