namespace NorraTia.Application.Features.Moderation.Queries;

/// <summary>
/// A player report as one row of the moderation queue.
/// </summary>
public class ModerationQueueItemDto
{
    public Guid Id { get; set; }
    public Guid ReportId { get; set; }
    public string ReporterName { get; set; } = string.Empty;
    public string ReportedUserName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public DateTime SubmittedAt { get; set; }
    public Guid? AssignedToId { get; set; }
    public string? AssignedToName { get; set; }
}

/// <summary>
/// Report, action, suspension and appeal counts of the organisation over a date range.
/// </summary>
public class ModerationStatsDto
{
    public int TotalReports { get; set; }
    public int PendingReports { get; set; }
    public int ResolvedReports { get; set; }
    public int DismissedReports { get; set; }
    public int TotalActions { get; set; }
    public int ActiveSuspensions { get; set; }
    public int PendingAppeals { get; set; }
    public double AverageResolutionTimeHours { get; set; }
    public Dictionary<string, int> ReportsByCategory { get; set; } = new();
    public Dictionary<string, int> ActionsByType { get; set; } = new();
}
