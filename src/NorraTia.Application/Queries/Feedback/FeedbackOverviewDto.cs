using NorraTia.Application.DTOs.Feedback;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Comprehensive summary of all feedback-related metrics for the admin dashboard.
/// </summary>
public class FeedbackOverviewDto
{
    // Bug report stats
    public int TotalBugReports { get; set; }
    public int OpenBugReports { get; set; }
    public int ResolvedBugReports { get; set; }
    public int CriticalBugReports { get; set; }
    /// <summary>
    /// Rates are decimal while average days is double. Whoever fills the rate decides whether it is
    /// a fraction or a percentage.
    /// </summary>
    public decimal BugResolutionRate { get; set; }
    public double AverageBugResolutionDays { get; set; }

    // Feature request stats
    public int TotalFeatureRequests { get; set; }
    public int NewFeatureRequests { get; set; }
    public int PlannedFeatureRequests { get; set; }
    public int ShippedFeatureRequests { get; set; }
    public int TotalFeatureVotes { get; set; }
    public int UniqueFeatureVoters { get; set; }

    // Survey stats
    public NpsResultDto? NpsScore { get; set; }
    /// <summary>
    /// CsatScore is nullable, like NpsScore above, so consumers must handle an overview that has no
    /// score.
    /// </summary>
    public CsatResultDto? CsatScore { get; set; }
    public int TotalSurveyResponses { get; set; }
    public decimal SurveyResponseRate { get; set; }

    // Trends
    public List<FeedbackTrendPointDto> BugReportTrend { get; set; } = new();
    /// <summary>
    /// The trend lists start empty rather than null, so an overview with no data serialises as
    /// empty arrays. A setter can still assign null.
    /// </summary>
    public List<FeedbackTrendPointDto> FeatureRequestTrend { get; set; } = new();
    public List<SurveyTrendPointDto> NpsTrend { get; set; } = new();

    // Recent activity
    public List<RecentFeedbackItemDto> RecentActivity { get; set; } = new();

    // Top items
    public List<FeatureRequestListDto> TopFeatureRequests { get; set; } = new();
}

/// <summary>
/// A trend data point showing feedback counts for a specific date.
/// </summary>
public class FeedbackTrendPointDto
{
    /// <summary>
    /// This type sets no time zone or bucket size for Date. The code that builds the trend decides
    /// both.
    /// </summary>
    public DateTime Date { get; set; }
    public int Count { get; set; }
}
