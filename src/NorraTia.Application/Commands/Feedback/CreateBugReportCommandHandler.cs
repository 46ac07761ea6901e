/*
 * Handles a bug-report submission. It rejects a blank title or description, then runs the page
 * URL, console errors, network failures, breadcrumbs and local-storage snapshot through
 * IFeedbackSanitizer, and the browser info and performance metrics through SanitizeJson. It builds
 * the BugReport entity, optionally uploads a base64 screenshot, saves the report and then starts
 * two notification calls. A screenshot failure only logs a warning, while any other exception
 * becomes a failed result with a generic message. UploadScreenshotAsync is the only user of the
 * storage service, and the URL it returns is stored on the entity before the save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Feedback;

/// <summary>
/// Create bug report command handler
/// </summary>
public class CreateBugReportCommandHandler : ICommandHandler<CreateBugReportCommand, CreateBugReportResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IFeedbackSanitizer _sanitizer;
    private readonly IStorageService _cloudStorage;
    private readonly IFeedbackNotificationService _notificationService;
    private readonly ILogger<CreateBugReportCommandHandler> _logger;

    public CreateBugReportCommandHandler(
        IApplicationDbContext context,
        IFeedbackSanitizer sanitizer,
        IStorageService cloudStorage,
        IFeedbackNotificationService notificationService,
        ILogger<CreateBugReportCommandHandler> logger)
    {
        _context = context;
        _sanitizer = sanitizer;
        _cloudStorage = cloudStorage;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<CreateBugReportResult> HandleAsync(CreateBugReportCommand command, CancellationToken cancellationToken)
    {
        // Sanitizer, storage-independent and database errors all land in the outer catch, so
        // callers always receive a result object instead of an exception.
        try
        {
            // Validate required fields
            if (string.IsNullOrWhiteSpace(command.Title))
            {
                // Validation runs on the raw input before any sanitizing, and the title is checked
                // first, so a command missing both fields reports only the title error.
                return new CreateBugReportResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Title is required"
                };
            }

            if (string.IsNullOrWhiteSpace(command.Description))
            {
                return new CreateBugReportResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Description is required"
                };
            }

            // Sanitize browser context
            var sanitizedContext = _sanitizer.SanitizeBrowserContext(
                command.PageUrl,
                command.ConsoleErrors,
                command.NetworkFailures,
                command.UserBreadcrumbs,
                command.LocalStorageSnapshot);

            // Create browser context
            var context = new BugReportContext(
                PageUrl: sanitizedContext.PageUrl,
                BrowserInfo: _sanitizer.SanitizeJson(command.BrowserInfo),
                ViewportSize: command.ViewportSize,
                ConsoleErrors: sanitizedContext.ConsoleErrors,
                NetworkFailures: sanitizedContext.NetworkFailures,
                UserBreadcrumbs: sanitizedContext.UserBreadcrumbs,
                LocalStorageSnapshot: sanitizedContext.LocalStorage,
                PerformanceMetrics: _sanitizer.SanitizeJson(command.PerformanceMetrics));

            // Create bug report
            var bugReport = BugReport.Create(
                organizationId: command.OrganizationId,
                reportedByUserId: command.ReportedByUserId,
                title: _sanitizer.SanitizeText(command.Title),
                description: _sanitizer.SanitizeText(command.Description),
                category: command.Category,
                severity: command.Severity,
                context: context);

            // Handle screenshot upload if provided
            if (!string.IsNullOrWhiteSpace(command.ScreenshotBase64))
            {
                // The inner try keeps screenshot problems, such as a malformed string rejected by
                // Convert.FromBase64String, from failing the submission; the report is then saved
                // with no screenshot set.
                try
                {
                    var (screenshotUrl, thumbnailUrl) = await UploadScreenshotAsync(
                        command.ScreenshotBase64,
                        bugReport.Id,
                        command.OrganizationId,
                        cancellationToken);

                    // This runs before Add and SaveChangesAsync, so the screenshot URL is written
                    // in the same save as the report.
                    bugReport.SetScreenshot(screenshotUrl, thumbnailUrl);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to upload screenshot for bug report");
                    // Continue without screenshot
                }
            }

            _context.BugReports.Add(bugReport);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Bug report {PublicId} created by user {UserId} in org {OrgId}: {Title}",
                bugReport.PublicId, command.ReportedByUserId, command.OrganizationId, command.Title);

            // Send notifications (fire and forget)
            _notificationService.SendBugReportConfirmationAsync(
                command.ReportedByUserId,
                command.Title,
                bugReport.PublicId,
                command.Severity,
                CancellationToken.None);

            // Like the confirmation call above it, this call is not awaited. The handler returns
            // without waiting for either notification, and both run with CancellationToken.None
            // rather than the request token.
            _notificationService.AlertAdminsAboutCriticalBugAsync(
                command.OrganizationId,
                command.Title,
                bugReport.PublicId,
                command.Severity,
                command.ReportedByUserId,
                command.PageUrl,
                CancellationToken.None);

            return new CreateBugReportResult
            {
                IsSuccess = true,
                BugReportId = bugReport.Id,
                PublicId = bugReport.PublicId
            };
        }
        catch (Exception ex)
        {
            // Only the log keeps the exception details; the caller sees the fixed retry message.
            _logger.LogError(ex, "Error creating bug report for user {UserId}", command.ReportedByUserId);
            return new CreateBugReportResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while submitting your bug report. Please try again."
            };
        }
    }

    /// <summary>
    /// The returned thumbnail is always null, so SetScreenshot never receives a thumbnail URL from
    /// this handler.
    /// </summary>
    private async Task<(string ScreenshotUrl, string? ThumbnailUrl)> UploadScreenshotAsync(
        string base64Data,
        Guid bugReportId,
        Guid organizationId,
        CancellationToken cancellationToken)
    {
        // Remove data URL prefix if present
        var base64 = base64Data;
        // Strips a data URL header. For "data:image/png;base64,AAAA", splitting on commas and
        // taking the second piece leaves "AAAA"; input without a comma is decoded as is.
        if (base64.Contains(','))
        {
            base64 = base64.Split(',')[1];
        }

        var imageBytes = Convert.FromBase64String(base64);
        // The name joins the report id with the current UTC time to the second in yyyyMMddHHmmss
        // form. The content type below is always declared as image/png.
        var fileName = $"bug-report-{bugReportId}-{DateTime.UtcNow:yyyyMMddHHmmss}.png";

        // The stream wraps the decoded bytes and is disposed when the method returns, after the
        // upload has been awaited.
        using var stream = new MemoryStream(imageBytes);
        var url = await _cloudStorage.UploadPhotoAsync(
            stream,
            fileName,
            "image/png",
            organizationId,
            "bug-reports");

        return (url, null);
    }
}
