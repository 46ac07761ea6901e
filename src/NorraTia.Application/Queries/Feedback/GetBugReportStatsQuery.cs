/*
 * Defines the request for bug report statistics, with an optional organization, optional date
 * bounds and a flag to span all organizations, along with the result envelope and the statistics
 * DTO it carries.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Feedback;

public class GetBugReportStatsQuery : IQuery<GetBugReportStatsResult>
{
    public Guid? OrganizationId { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public bool IncludeAllOrganizations { get; set; }
}

public class GetBugReportStatsResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public BugReportStatsDto? Stats { get; set; }
}

public class BugReportStatsDto
{
    public int TotalReports { get; set; }
    public int NewReports { get; set; }
    public int InProgressReports { get; set; }
    public int ResolvedReports { get; set; }
    public int ClosedReports { get; set; }

    public int CriticalCount { get; set; }
    public int HighCount { get; set; }
    public int MediumCount { get; set; }
    public int LowCount { get; set; }

    public double AverageResolutionTimeHours { get; set; }
    public int ResolvedThisWeek { get; set; }
    public int SubmittedThisWeek { get; set; }

    /// <summary>
    /// Starts as an empty dictionary, so reading it needs no null check unless something assigns
    /// null to it.
    /// </summary>
    public Dictionary<string, int> ByCategory { get; set; } = new();
}
