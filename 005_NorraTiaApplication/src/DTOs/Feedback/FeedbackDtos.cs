namespace NorraTia.Application.DTOs.Feedback;

/// <summary>
/// A bug report as listed.
/// </summary>
public class BugReportListDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int Priority { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool HasScreenshot { get; set; }
}

/// <summary>
/// A bug report with its debug context (filled only when asked for).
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
    public string? ConsoleErrors { get; set; }
    public string? NetworkFailures { get; set; }
    public string? UserBreadcrumbs { get; set; }
    public string? LocalStorageSnapshot { get; set; }
    public string? PerformanceMetrics { get; set; }
    public string? InternalNotes { get; set; }
    public string? RelatedBugReportIds { get; set; }
}

/// <summary>
/// A feature request as listed.
/// </summary>
public class FeatureRequestListDto
{
    public Guid Id { get; set; }
    public string PublicId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public int TotalVotes { get; set; }
    public decimal WeightedScore { get; set; }
    public int CommentCount { get; set; }
    public bool IsAnonymous { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? PlannedRelease { get; set; }
}

/// <summary>
/// A feature request with its votes and the official response.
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
}

/// <summary>
/// One survey response; the NPS or CSAT band is set for its own survey type only.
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
/// Net promoter score over a date range: promoter minus detractor percentage.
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
    public decimal Score { get; set; }
    public DateTime FromDate { get; set; }
    public DateTime ToDate { get; set; }
}

/// <summary>
/// Customer satisfaction over a date range.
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
/// A survey score for one day or week.
/// </summary>
public class SurveyTrendPointDto
{
    public DateTime Date { get; set; }
    public decimal Score { get; set; }
    public int ResponseCount { get; set; }
}

/// <summary>
/// A recent bug, feature or survey item; surveys carry a Score and no Status.
/// </summary>
public class RecentFeedbackItemDto
{
    public Guid Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? Status { get; set; }
    public int? Score { get; set; }
    public DateTime CreatedAt { get; set; }
}
