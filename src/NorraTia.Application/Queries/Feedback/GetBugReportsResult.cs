using NorraTia.Application.DTOs.Feedback;

namespace NorraTia.Application.Queries.Feedback;

/// <summary>
/// Result of GetBugReportsQuery
/// </summary>
public class GetBugReportsResult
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
    /// Bug reports for current page
    /// </summary>
    public List<BugReportListDto> BugReports { get; set; } = new();

    /// <summary>
    /// Total count of bug reports matching filters
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// Total pages
    /// </summary>
    public int TotalPages { get; set; }

    /// <summary>
    /// Current page
    /// </summary>
    public int CurrentPage { get; set; }
}
