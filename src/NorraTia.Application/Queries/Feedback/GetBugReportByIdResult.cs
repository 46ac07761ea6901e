using NorraTia.Application.DTOs.Feedback;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Result of GetBugReportByIdQuery
/// </summary>
public class GetBugReportByIdResult
{
    /// <summary>
    /// Whether the query was successful
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Error message if query failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// The bug report
    /// </summary>
    public BugReportDetailDto? BugReport { get; set; }
}
