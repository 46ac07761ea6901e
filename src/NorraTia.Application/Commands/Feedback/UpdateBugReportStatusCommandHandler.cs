/*
 * Applies staff edits to feedback items and notifies the users they concern. The bug report
 * handler loads one non-deleted report, optionally limited to an organization, and applies each
 * optional change the command carries. It then saves once and, only if the status changed, starts
 * a reporter notification, or, for a versioned resolution, a reporter fix notification plus a
 * follower notification. The feature request handler follows the same load, change, save and
 * notify sequence, with the requested status choosing which domain method runs. Notifications are
 * started after the save and are not awaited.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Feedback;

/// <summary>
/// Handler to update bug report status
/// </summary>
public class UpdateBugReportStatusCommandHandler : ICommandHandler<UpdateBugReportStatusCommand, UpdateBugReportStatusResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IFeedbackNotificationService _notificationService;
    private readonly ILogger<UpdateBugReportStatusCommandHandler> _logger;

    public UpdateBugReportStatusCommandHandler(
        IApplicationDbContext context,
        IFeedbackNotificationService notificationService,
        ILogger<UpdateBugReportStatusCommandHandler> logger)
    {
        _context = context;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<UpdateBugReportStatusResult> HandleAsync(UpdateBugReportStatusCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Find the bug report
            var query = _context.BugReports.Where(b => b.Id == command.BugReportId && b.DeletedAt == null);

            // If OrganizationId is provided, filter by it (for org admins)
            if (command.OrganizationId.HasValue)
            {
                // Without an organization id the report is looked up by id alone across all
                // organizations. With one, a report from another organization gives the same
                // not-found result as a missing one.
                query = query.Where(b => b.OrganizationId == command.OrganizationId.Value);
            }

            var bugReport = await query.FirstOrDefaultAsync(cancellationToken);

            if (bugReport == null)
            {
                return new UpdateBugReportStatusResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Bug report not found"
                };
            }

            // The status is captured before any change so the reporter notification can show the
            // old and new values.
            var oldStatus = bugReport.Status;
            var statusChanged = false;

            // Update status if provided
            if (!string.IsNullOrWhiteSpace(command.Status) && command.Status != oldStatus)
            {
                // The status changes only when the command supplies a non-blank value that differs
                // from the current one by ordinal, case-sensitive comparison. Resending the
                // current status leaves statusChanged false and sends no notification.
                try
                {
                    bugReport.UpdateStatus(command.Status, command.Resolution);
                    statusChanged = true;
                }
                catch (ArgumentException ex)
                {
                    // An ArgumentException from UpdateStatus returns its message before anything
                    // is saved; other exceptions reach the outer catch.
                    return new UpdateBugReportStatusResult
                    {
                        IsSuccess = false,
                        ErrorMessage = ex.Message
                    };
                }
            }

            // Update assignment if provided
            if (command.AssignToUserId.HasValue || (command.AssignToUserId.HasValue && command.AssignToUserId.Value == Guid.Empty))
            {
                // Guid.Empty in AssignToUserId is turned into null for AssignToUser, and any other
                // value is passed as the user id. A null AssignToUserId leaves the assignment
                // untouched.
                bugReport.AssignToUser(command.AssignToUserId == Guid.Empty ? null : command.AssignToUserId);
            }

            // Add internal note if provided
            if (!string.IsNullOrWhiteSpace(command.InternalNote))
            {
                // Blank notes and blank issue links are skipped, so this handler never passes an
                // empty value to these methods.
                bugReport.AddInternalNote(command.InternalNote);
            }

            // Update linked issue if provided
            if (!string.IsNullOrWhiteSpace(command.LinkedIssueUrl))
            {
                bugReport.LinkToIssue(command.LinkedIssueUrl);
            }

            // Update priority if provided
            if (command.Priority.HasValue)
            {
                // Priority is applied whenever it has a value, whether or not it matches the
                // current one.
                bugReport.UpdatePriority(command.Priority.Value);
            }

            // Handle resolution version info
            if (command.Status == "resolved" && !string.IsNullOrWhiteSpace(command.FixedInVersion))
            {
                // Version details are recorded whenever the command says "resolved" with a
                // version, even if the report was already resolved and the status step above was
                // skipped. The match is exact, so "Resolved" does not take this branch.
                bugReport.MarkAsFixed(command.FixedInVersion, command.FixedInBuild, command.ReleaseNotesUrl);
            }

            // All changes above are saved in one call. A failure here goes to the outer catch and
            // returns the generic error.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Bug report {BugReportId} updated by user {UserId}: Status={Status}", 
                command.BugReportId, command.UpdatedByUserId, bugReport.Status);

            // Send notification to user if status changed
            if (statusChanged && bugReport.ReportedByUserId != Guid.Empty)
            {
                // The same exact "resolved" plus version test chooses the fix notifications.
                // Example: a change to "resolved" with version given sends the fix notice to the
                // reporter and the follower notice; any other status change sends one plain status
                // update.
                if (command.Status == "resolved" && !string.IsNullOrWhiteSpace(command.FixedInVersion))
                {
                    // Send enhanced fix notification
                    _ = _notificationService.SendBugReportFixedNotificationAsync(
                        bugReport.ReportedByUserId,
                        bugReport.Title,
                        bugReport.PublicId,
                        command.FixedInVersion,
                        command.ReleaseNotesUrl,
                        cancellationToken);
                        
                    // Notify followers about the bug being fixed
                    _ = _notificationService.NotifyFollowersAboutBugFixAsync(
                        bugReport.Id,
                        bugReport.Title,
                        bugReport.PublicId,
                        command.FixedInVersion,
                        command.ReleaseNotesUrl,
                        cancellationToken);
                }
                else
                {
                    // The internal note is staff-only, so it is not passed into the reporter's
                    // status update.
                    _ = _notificationService.SendBugReportStatusUpdateAsync(
                        bugReport.ReportedByUserId,
                        bugReport.Title,
                        bugReport.PublicId,
                        oldStatus,
                        bugReport.Status,
                        null,
                        cancellationToken);
                }
            }

            // NewStatus is read from the entity, so it reflects what the entity holds after the
            // update rather than the raw command text.
            return new UpdateBugReportStatusResult
            {
                IsSuccess = true,
                NewStatus = bugReport.Status
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating bug report {BugReportId}", command.BugReportId);
            // The reply carries only a generic message; the exception itself goes to the log.
            return new UpdateBugReportStatusResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while updating the bug report"
            };
        }
    }
}

/// <summary>
/// Command to update feature request status
/// </summary>
public class UpdateFeatureRequestStatusCommand : ICommand<UpdateFeatureRequestStatusResult>
{
    public Guid FeatureRequestId { get; set; }
    /// <summary>
    /// Matched case-insensitively against planned, shipped and declined. Any other value, including
    /// the empty default, goes to SetStatus as given.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public Guid UpdatedByUserId { get; set; }
    public string? PlannedRelease { get; set; } // For 'planned' status
    public string? DeclineReason { get; set; } // For 'declined' status
    public string? ShippedInVersion { get; set; } // For 'shipped' status
    /// <summary>
    /// When non-blank it is stored through AddOfficialResponse and also becomes the notification
    /// message, ahead of DeclineReason.
    /// </summary>
    public string? OfficialResponse { get; set; }
}

/// <summary>
/// Result of status update
/// </summary>
public class UpdateFeatureRequestStatusResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public string? NewStatus { get; set; }
}

/// <summary>
/// Changes a feature request's status through the domain method that fits the requested value and
/// optionally adds an official response. It then saves, and notifies voters or the requester when
/// the status actually changed.
/// </summary>
public class UpdateFeatureRequestStatusCommandHandler : ICommandHandler<UpdateFeatureRequestStatusCommand, UpdateFeatureRequestStatusResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IFeedbackNotificationService _notificationService;
    private readonly ILogger<UpdateFeatureRequestStatusCommandHandler> _logger;

    public UpdateFeatureRequestStatusCommandHandler(
        IApplicationDbContext context,
        IFeedbackNotificationService notificationService,
        ILogger<UpdateFeatureRequestStatusCommandHandler> logger)
    {
        _context = context;
        _notificationService = notificationService;
        _logger = logger;
    }

    public async Task<UpdateFeatureRequestStatusResult> HandleAsync(UpdateFeatureRequestStatusCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var featureRequest = await _context.FeatureRequests
                .FirstOrDefaultAsync(f => f.Id == command.FeatureRequestId && f.DeletedAt == null, cancellationToken);

            if (featureRequest == null)
            {
                return new UpdateFeatureRequestStatusResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Feature request not found"
                };
            }

            var oldStatus = featureRequest.Status;

            // Update status with validation
            switch (command.Status.ToLower())
            {
                // Example: "Planned" matches here after ToLower. With a non-blank PlannedRelease
                // it goes through PlanForRelease; without one the status is set to "planned" with
                // no release.
                case "planned":
                    if (!string.IsNullOrWhiteSpace(command.PlannedRelease))
                        featureRequest.PlanForRelease(command.PlannedRelease);
                    else
                        featureRequest.SetStatus("planned", null);
                    break;
                    
                case "shipped":
                    // A blank version returns a failure before anything changes or is saved.
                    if (string.IsNullOrWhiteSpace(command.ShippedInVersion))
                        return new UpdateFeatureRequestStatusResult
                        {
                            IsSuccess = false,
                            ErrorMessage = "Version is required when marking as shipped"
                        };
                    featureRequest.MarkAsShipped(command.ShippedInVersion);
                    break;
                    
                case "declined":
                    // The decline reason is passed as given and may be null.
                    featureRequest.SetStatus("declined", command.DeclineReason);
                    break;
                    
                default:
                    // The original text, not the lowered one, reaches SetStatus for any other
                    // status.
                    featureRequest.SetStatus(command.Status, null);
                    break;
            }

            // Add official response if provided
            if (!string.IsNullOrWhiteSpace(command.OfficialResponse))
            {
                // The official response is added whether or not the status changed.
                featureRequest.AddOfficialResponse(command.UpdatedByUserId, command.OfficialResponse);
            }

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Feature request {FeatureId} status updated to {Status} by user {UserId}",
                command.FeatureRequestId, command.Status, command.UpdatedByUserId);

            // Send notification to requester if status changed
            if (oldStatus != featureRequest.Status && featureRequest.RequestedByUserId != Guid.Empty)
            {
                // The message prefers the official response and falls back to the decline reason.
                // A whitespace-only response still wins, because ?? only skips null.
                var responseMessage = command.OfficialResponse ?? command.DeclineReason;

                // Special handling for 'shipped' status - notify voters
                if (command.Status.Equals("shipped", StringComparison.OrdinalIgnoreCase))
                {
                    // For shipped, voters are notified instead of sending a direct update to the
                    // requester. This branch is still reached only with a non-empty
                    // RequestedByUserId and a real status change.
                    _ = _notificationService.NotifyVotersAboutShippedFeatureAsync(
                        featureRequest.Id,
                        featureRequest.Title,
                        featureRequest.PublicId,
                        responseMessage,
                        cancellationToken);
                }
                else
                {
                    _ = _notificationService.SendFeatureRequestStatusUpdateAsync(
                        featureRequest.RequestedByUserId,
                        featureRequest.Title,
                        featureRequest.PublicId,
                        oldStatus,
                        featureRequest.Status,
                        responseMessage,
                        cancellationToken);
                }
            }

            return new UpdateFeatureRequestStatusResult
            {
                IsSuccess = true,
                NewStatus = featureRequest.Status
            };
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from any step in the try returns its own message without being
            // logged.
            return new UpdateFeatureRequestStatusResult
            {
                IsSuccess = false,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating feature request {FeatureId}", command.FeatureRequestId);
            return new UpdateFeatureRequestStatusResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while updating the feature request"
            };
        }
    }
}
