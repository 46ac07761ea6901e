/*
 * Carries feedback data between layers: bug reports and feature requests in list and detail
 * shapes, threaded feature comments, votes, single survey answers, NPS and CSAT results, survey
 * analytics with trend points, and a mixed recent-activity feed. The detail classes repeat the
 * list fields instead of inheriting them. A field added to one shape therefore has to be added to
 * the other by hand.
 */
namespace NorraTia.Application.DTOs.Feedback;

/// <summary>
/// A bug report row in the feedback list.
/// </summary>
public class BugReportListDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// PublicId is a string identifier kept beside the Guid Id.
    /// </summary>
    public string PublicId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Priority is an int with no range enforced here.
    /// </summary>
    public int Priority { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool HasScreenshot { get; set; }
}

/// <summary>
/// A bug report with its triage fields; the debug context fields are null unless asked for.
/// </summary>
public class BugReportDetailDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public Guid OrganizationId { get; set; }
    public Guid ReportedByUserId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string? PageUrl { get; set; }
    public string? BrowserInfo { get; set; }
    public string? ViewportSize { get; set; }
    public string? ScreenshotBlobUrl { get; set; }
    public string? ScreenshotThumbnailUrl { get; set; }
    public string Status { get; set; } = string.Empty;
    public int Priority { get; set; }
    public Guid? AssignedTo { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public string? Resolution { get; set; }
    public string? LinkedIssueUrl { get; set; }
    public string? FixedInVersion { get; set; }
    public string? FixedInBuild { get; set; }
    public string? ReleaseNotesUrl { get; set; }
    public bool IsPublic { get; set; }
    public int MeTooCount { get; set; }
    public int FollowerCount { get; set; }
    public int CommentCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    /// <summary>
    /// The fields from ConsoleErrors through RelatedBugReportIds are plain strings, not structured
    /// types, so any structure inside them is left to the reader to parse.
    /// </summary>
    public string? ConsoleErrors { get; set; }
    public string? NetworkFailures { get; set; }
    public string? UserBreadcrumbs { get; set; }
    public string? LocalStorageSnapshot { get; set; }
    public string? PerformanceMetrics { get; set; }
    public string? InternalNotes { get; set; }
    /// <summary>
    /// Related ids arrive as one nullable string, not a list of Guids.
    /// </summary>
    public string? RelatedBugReportIds { get; set; }
}

/// <summary>
/// A feature request row in lists and rankings.
/// </summary>
public class FeatureRequestListDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int TotalVotes { get; set; }
    /// <summary>
    /// WeightedScore is kept apart from TotalVotes, so ranking by one need not match ranking by the
    /// other.
    /// </summary>
    public decimal WeightedScore { get; set; }
    public int CommentCount { get; set; }
    public bool IsAnonymous { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? PlannedRelease { get; set; }
    public bool HasUserVoted { get; set; }
}

/// <summary>
/// A feature request with the viewer's vote and, when asked for, its comments and top votes.
/// </summary>
public class FeatureRequestDetailDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public Guid RequestedByUserId { get; set; }
    public bool IsAnonymous { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string? UseCase { get; set; }
    public int TotalVotes { get; set; }
    public decimal WeightedScore { get; set; }
    public int UniqueVoters { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? PlannedRelease { get; set; }
    public DateTime? ShippedAt { get; set; }
    public string? ShippedInVersion { get; set; }
    public string? OfficialResponse { get; set; }
    public DateTime? RespondedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public int CommentCount { get; set; }
    public bool HasUserVoted { get; set; }
    /// <summary>
    /// UserVoteImportance is nullable and kept apart from HasUserVoted; nothing here ties the two
    /// together.
    /// </summary>
    public int? UserVoteImportance { get; set; }
    public List<FeatureCommentDto> Comments { get; set; } = new();
    public List<FeatureVoteSummaryDto> TopVoters { get; set; } = new();
}

/// <summary>
/// A comment on a feature request. Replies holds child comments of the same type, so a thread forms
/// a tree of any depth, and ParentCommentId points from a reply up to its parent.
/// </summary>
public class FeatureCommentDto
{
    public Guid Id { get; set; }
    public Guid FeatureRequestId { get; set; }
    public Guid UserId { get; set; }
    public Guid? ParentCommentId { get; set; }
    public string Content { get; set; } = string.Empty;
    public bool IsOfficialResponse { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    /// <summary>
    /// Starts empty, so a comment without replies has an empty list rather than null.
    /// </summary>
    public List<FeatureCommentDto> Replies { get; set; } = new();
}

/// <summary>
/// One vote without the voter's identity.
/// </summary>
public class FeatureVoteSummaryDto
{
    public int Importance { get; set; }
    public DateTime VotedAt { get; set; }
}

/// <summary>
/// One survey answer: its score, optional verbatim text, where it was shown, and whether it was
/// dismissed. NpsCategory and CsatCategory are nullable, so either may be absent.
/// </summary>
public class SurveyResponseDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string SurveyType { get; set; } = string.Empty;
    public string? TriggerContext { get; set; }
    public int Score { get; set; }
    public string? Verbatim { get; set; }
    public string? PageUrl { get; set; }
    public string? FeatureUsed { get; set; }
    public bool WasDismissed { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? NpsCategory { get; set; }
    public string? CsatCategory { get; set; }
}

/// <summary>
/// Net Promoter Score over a date range: Score is promoters% minus detractors%.
/// </summary>
public class NpsResultDto
{
    public int ResponseCount { get; set; }
    public int PromoterCount { get; set; }
    public int PassiveCount { get; set; }
    public int DetractorCount { get; set; }
    public decimal PromoterPercentage { get; set; }
    public decimal PassivePercentage { get; set; }
    public decimal DetractorPercentage { get; set; }
    /// <summary>
    /// For example, with 10 responses made up of 6 promoters, 2 passives and 2 detractors, 60%
    /// minus 20% gives 40. The score can run from -100 (all detractors) to 100 (all promoters).
    /// </summary>
    public decimal Score { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
}

/// <summary>
/// Customer satisfaction figures for the span from FromDate to ToDate, with an average score and
/// counts in three bands.
/// </summary>
public class CsatResultDto
{
    public int ResponseCount { get; set; }
    public decimal AverageScore { get; set; }
    public int SatisfiedCount { get; set; }
    public int NeutralCount { get; set; }
    public int DissatisfiedCount { get; set; }
    public decimal SatisfiedPercentage { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
}

/// <summary>
/// One point on a survey trend: a date, its score, and the number of responses behind it.
/// </summary>
public class SurveyTrendPointDto
{
    public DateTime Date { get; set; }
    public decimal Score { get; set; }
    public int ResponseCount { get; set; }
}

/// <summary>
/// Survey figures for a period. Nps and Csat are nullable, so either result can be missing, while
/// both trend lists start empty rather than null.
/// </summary>
public class SurveyAnalyticsDto
{
    public NpsResultDto? Nps { get; set; }
    public CsatResultDto? Csat { get; set; }
    public int TotalResponses { get; set; }
    public int TotalDismissals { get; set; }
    public decimal ResponseRate { get; set; }
    public List<SurveyTrendPointDto> NpsTrend { get; set; } = new();
    public List<SurveyTrendPointDto> CsatTrend { get; set; } = new();
}

/// <summary>
/// One bug, feature request or survey answer in the recent activity feed; Type is "bug",
/// "feature" or "survey".
/// </summary>
public class RecentFeedbackItemDto
{
    public Guid Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Status { get; set; }
    /// <summary>
    /// Status and Score are both nullable, so a feed item can carry either, both or neither.
    /// </summary>
    public int? Score { get; set; }
    public DateTime CreatedAt { get; set; }
}
