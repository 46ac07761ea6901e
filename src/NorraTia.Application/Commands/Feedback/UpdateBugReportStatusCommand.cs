/*
 * Declares the data for changing a bug report's status. It can also carry a resolution, assignee,
 * internal note, linked issue, priority and release details, and the result reports success, an
 * error message and the new status.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Feedback;

/// <summary>
/// Update bug report status command
/// </summary>
public class UpdateBugReportStatusCommand : ICommand<UpdateBugReportStatusResult>
{
    public Guid BugReportId { get; set; }
    public Guid? OrganizationId { get; set; }
    /// <summary>
    /// Defaults to an empty string, so the command carries no status until a caller sets one.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public Guid UpdatedByUserId { get; set; }
    public string? Resolution { get; set; }
    public Guid? AssignToUserId { get; set; }
    public string? InternalNote { get; set; }
    public string? LinkedIssueUrl { get; set; }
    public int? Priority { get; set; }
    public string? FixedInVersion { get; set; }
    public string? FixedInBuild { get; set; }
    public string? ReleaseNotesUrl { get; set; }
}

public class UpdateBugReportStatusResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public string? NewStatus { get; set; }
}
