using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Feedback;

/// <summary>
/// Command to create a new bug report
/// </summary>
public class CreateBugReportCommand : ICommand<CreateBugReportResult>
{
    /// <summary>
    /// Organization ID
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// User ID who reported the bug
    /// </summary>
    public Guid ReportedByUserId { get; set; }

    /// <summary>
    /// Short title of the bug
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Detailed description
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Bug category
    /// </summary>
    public string Category { get; set; } = "other";

    /// <summary>
    /// Severity level
    /// </summary>
    public string Severity { get; set; } = "medium";

    /// <summary>
    /// Page URL where bug occurred
    /// </summary>
    public string? PageUrl { get; set; }

    /// <summary>
    /// Browser and device information
    /// </summary>
    public string? BrowserInfo { get; set; }

    /// <summary>
    /// Browser viewport size
    /// </summary>
    public string? ViewportSize { get; set; }

    /// <summary>
    /// Console errors (JSON)
    /// </summary>
    public string? ConsoleErrors { get; set; }

    /// <summary>
    /// Network failures (JSON)
    /// </summary>
    public string? NetworkFailures { get; set; }

    /// <summary>
    /// User navigation breadcrumbs (JSON)
    /// </summary>
    public string? UserBreadcrumbs { get; set; }

    /// <summary>
    /// LocalStorage snapshot (JSON)
    /// </summary>
    public string? LocalStorageSnapshot { get; set; }

    /// <summary>
    /// Performance metrics (JSON)
    /// </summary>
    public string? PerformanceMetrics { get; set; }

    /// <summary>
    /// Screenshot (base64 encoded)
    /// </summary>
    public string? ScreenshotBase64 { get; set; }
}

/// <summary>
/// Result of creating a bug report
/// </summary>
public class CreateBugReportResult
{
    /// <summary>
    /// Whether the bug report was created successfully
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Error message if failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// ID of the created bug report
    /// </summary>
    public Guid? BugReportId { get; set; }

    /// <summary>
    /// Public ID of the created bug report
    /// </summary>
    public string? PublicId { get; set; }
}
