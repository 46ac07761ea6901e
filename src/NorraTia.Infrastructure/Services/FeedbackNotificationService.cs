/*
 * Sends email notifications about bug reports, feature requests and NPS scores, both to the users
 * involved and to admin lists. Most public methods follow the same path: resolve the recipient
 * through GetUserInfoAsync or the admin notification service, stop with a log entry if nobody is
 * found, hand the values to the email service, then log the outcome. Every public method except
 * NotifyFollowersAboutCommentAsync wraps its whole body in one try/catch, so send and query
 * failures are logged and the returned task completes normally. The class keeps no state between
 * calls beyond its injected dependencies.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for sending feedback-related notifications (bug reports, feature requests).
/// Handles both user confirmations and admin alerts.
/// </summary>
public class FeedbackNotificationService : IFeedbackNotificationService
{
    /// <summary>
    /// Database context used for read-only lookups: users for recipient details, feature votes for
    /// voters and bug report followers.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly IEmailService _emailService;
    /// <summary>
    /// Supplies admin address lists: organization admins for critical bug alerts and global admins
    /// for high-vote and NPS alerts.
    /// </summary>
    private readonly IAdminNotificationService _adminNotificationService;
    private readonly ILogger<FeedbackNotificationService> _logger;

    // Threshold for "high vote" alert (10+ votes or a weighted score of 100+)
    private const decimal HighWeightedScoreThreshold = 100m;
    /// <summary>
    /// The two thresholds are combined with OR, so reaching either one is enough to send the
    /// high-vote alert.
    /// </summary>
    private const int HighVoteThreshold = 10;

    /// <summary>
    /// Stores the injected dependencies as they are passed; no argument checks are made here.
    /// </summary>
    public FeedbackNotificationService(
        IApplicationDbContext context,
        IEmailService emailService,
        IAdminNotificationService adminNotificationService,
        ILogger<FeedbackNotificationService> logger)
    {
        _context = context;
        _emailService = emailService;
        _adminNotificationService = adminNotificationService;
        _logger = logger;
    }

    /// <summary>
    /// Sends confirmation email when a bug report is submitted.
    /// </summary>
    public async Task SendBugReportConfirmationAsync(
        Guid userId,
        string bugTitle,
        string publicId,
        string severity,
        CancellationToken cancellationToken = default)
    {
        // The catch below takes every exception, including cancellation from the token. A failed
        // lookup or send is logged and the method still completes normally.
        try
        {
            var user = await GetUserInfoAsync(userId, cancellationToken);
            // A null result means no user row matched the id. A user whose Email column is null
            // still comes back, with an empty Email string, and is not skipped here.
            if (user == null)
            {
                _logger.LogWarning("Cannot send bug report confirmation - user {UserId} not found", userId);
                return;
            }

            // The email service builds the confirmation content from these values. This class only
            // resolves the recipient.
            await _emailService.SendBugReportConfirmationEmailAsync(
                user.Email,
                user.DisplayName,
                bugTitle,
                publicId,
                severity,
                cancellationToken);

            _logger.LogInformation("Bug report confirmation sent to {Email} for report {PublicId}", 
                user.Email, publicId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send bug report confirmation for {PublicId}", publicId);
        }
    }

    /// <summary>
    /// Sends status update email when a bug report status changes.
    /// </summary>
    public async Task SendBugReportStatusUpdateAsync(
        Guid userId,
        string bugTitle,
        string publicId,
        string oldStatus,
        string newStatus,
        string? adminNote,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Same recipient lookup and skip-on-missing rule as the confirmation method above.
            var user = await GetUserInfoAsync(userId, cancellationToken);
            if (user == null)
            {
                _logger.LogWarning("Cannot send bug status update - user {UserId} not found", userId);
                return;
            }

            // adminNote may be null and is passed through unchanged. Both statuses are taken as
            // given; this method does not check that they differ.
            await _emailService.SendBugReportStatusUpdateEmailAsync(
                user.Email,
                user.DisplayName,
                bugTitle,
                publicId,
                oldStatus,
                newStatus,
                adminNote,
                cancellationToken);

            _logger.LogInformation("Bug status update sent to {Email} for report {PublicId}: {OldStatus} -> {NewStatus}", 
                user.Email, publicId, oldStatus, newStatus);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send bug status update for {PublicId}", publicId);
        }
    }

    /// <summary>
    /// Sends alert to organization admins about critical/high severity bugs.
    /// </summary>
    public async Task AlertAdminsAboutCriticalBugAsync(
        Guid organizationId,
        string bugTitle,
        string publicId,
        string severity,
        Guid reportedByUserId,
        string? pageUrl,
        CancellationToken cancellationToken = default)
    {
        // Alerts go to the organization's admins, not to global admins, and only after the
        // severity filter below passes.
        try
        {
            // Only alert for critical or high severity
            if (!severity.Equals("critical", StringComparison.OrdinalIgnoreCase) &&
                !severity.Equals("high", StringComparison.OrdinalIgnoreCase))
            {
                // Severity is compared case-insensitively, so "High" or "CRITICAL" pass. Any other
                // value, such as "medium", returns here without a log entry.
                return;
            }

            // Get all admin emails for the organization
            var adminEmails = await _adminNotificationService.GetOrganizationAdminEmailsAsync(
                organizationId, cancellationToken);

            // An empty admin list ends the method before the reporter lookup, so no user query is
            // made when there is nobody to alert.
            if (adminEmails.Count == 0)
            {
                _logger.LogWarning("No admin emails found for organization {OrgId} - skipping critical bug alert", 
                    organizationId);
                return;
            }

            // Get reporter name for context
            var reporter = await GetUserInfoAsync(reportedByUserId, cancellationToken);
            // A missing reporter does not block the alert; the email is still sent, with "Unknown
            // User" as the name.
            var reporterName = reporter?.DisplayName ?? "Unknown User";

            // Send to all admins
            await _emailService.SendCriticalBugAlertToAdminsAsync(
                adminEmails,
                bugTitle,
                publicId,
                severity,
                reporterName,
                pageUrl,
                cancellationToken);

            // The count is the number of admin addresses handed to the email service in one call,
            // not a count of confirmed deliveries.
            _logger.LogInformation("Critical bug alert sent to {Count} admins for report {PublicId}", 
                adminEmails.Count, publicId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send critical bug alert for {PublicId}", publicId);
        }
    }

    /// <summary>
    /// Sends confirmation email when a feature request is submitted.
    /// </summary>
    public async Task SendFeatureRequestConfirmationAsync(
        Guid userId,
        string featureTitle,
        string publicId,
        string category,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Same lookup and skip pattern as the bug report confirmation.
            var user = await GetUserInfoAsync(userId, cancellationToken);
            if (user == null)
            {
                _logger.LogWarning("Cannot send feature request confirmation - user {UserId} not found", userId);
                return;
            }

            await _emailService.SendFeatureRequestConfirmationEmailAsync(
                user.Email,
                user.DisplayName,
                featureTitle,
                publicId,
                category,
                cancellationToken);

            _logger.LogInformation("Feature request confirmation sent to {Email} for request {PublicId}", 
                user.Email, publicId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send feature request confirmation for {PublicId}", publicId);
        }
    }

    /// <summary>
    /// Sends status update email when a feature request status changes.
    /// </summary>
    public async Task SendFeatureRequestStatusUpdateAsync(
        Guid userId,
        string featureTitle,
        string publicId,
        string oldStatus,
        string newStatus,
        string? adminResponse,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The user is resolved before choosing which email to send, so a missing user skips
            // both branches.
            var user = await GetUserInfoAsync(userId, cancellationToken);
            if (user == null)
            {
                _logger.LogWarning("Cannot send feature status update - user {UserId} not found", userId);
                return;
            }

            // If status is "shipped", send special shipped email
            if (newStatus.Equals("shipped", StringComparison.OrdinalIgnoreCase))
            {
                // A "shipped" status, in any letter case, gets the shipped email instead of the
                // generic update. oldStatus is dropped in this case, and adminResponse is passed
                // in the release-notes position.
                await _emailService.SendFeatureShippedEmailAsync(
                    user.Email,
                    user.DisplayName,
                    featureTitle,
                    publicId,
                    adminResponse,
                    cancellationToken);
            }
            else
            {
                // Every other new status goes through the generic update email, which receives
                // both statuses and the optional admin response.
                await _emailService.SendFeatureRequestStatusUpdateEmailAsync(
                    user.Email,
                    user.DisplayName,
                    featureTitle,
                    publicId,
                    oldStatus,
                    newStatus,
                    adminResponse,
                    cancellationToken);
            }

            // The old and new statuses are logged in both branches, including the shipped one.
            _logger.LogInformation("Feature status update sent to {Email} for request {PublicId}: {OldStatus} -> {NewStatus}", 
                user.Email, publicId, oldStatus, newStatus);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send feature status update for {PublicId}", publicId);
        }
    }

    /// <summary>
    /// Sends a dedicated "feature shipped" notification to the submitter.
    /// </summary>
    public async Task SendFeatureShippedNotificationAsync(
        Guid userId,
        string featureTitle,
        string publicId,
        string? releaseNotes,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await GetUserInfoAsync(userId, cancellationToken);
            if (user == null)
            {
                _logger.LogWarning("Cannot send feature shipped notification - user {UserId} not found", userId);
                return;
            }

            // This is the same email method that the shipped branch of
            // SendFeatureShippedNotificationAsync... of SendFeatureRequestStatusUpdateAsync uses,
            // here called directly with explicit release notes.
            await _emailService.SendFeatureShippedEmailAsync(
                user.Email,
                user.DisplayName,
                featureTitle,
                publicId,
                releaseNotes,
                cancellationToken);

            _logger.LogInformation("Feature shipped notification sent to {Email} for request {PublicId}", 
                user.Email, publicId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send feature shipped notification for {PublicId}", publicId);
        }
    }

    /// <summary>
    /// Notifies all users who voted for a feature that it has been shipped.
    /// </summary>
    public async Task NotifyVotersAboutShippedFeatureAsync(
        Guid featureRequestId,
        string featureTitle,
        string publicId,
        string? releaseNotes,
        CancellationToken cancellationToken = default)
    {
        // Runs two queries, vote rows to user ids and then user ids to addresses, and then sends
        // one email per voter.
        try
        {
            // Get all users who voted for this feature
            var voterIds = await _context.FeatureVotes
                .AsNoTracking()
                .Where(v => v.FeatureRequestId == featureRequestId && v.DeletedAt == null)
                .Select(v => v.UserId)
                .Distinct()
                .ToListAsync(cancellationToken);

            // With no votes left after soft-deleted ones (DeletedAt set) are filtered out, the
            // method returns before querying users. Distinct in the query means a user with
            // several vote rows gets one email.
            if (!voterIds.Any())
            {
                _logger.LogDebug("No voters to notify for feature {PublicId}", publicId);
                return;
            }

            // Get voter information
            var voters = await _context.Users
                .AsNoTracking()
                .Where(u => voterIds.Contains(u.Id) && u.Email != null)
                .Select(u => new
                {
                    u.Id,
                    u.Email,
                    DisplayName = u.DisplayName ?? u.UserName ?? "User"
                })
                .ToListAsync(cancellationToken);

            // Send notifications to all voters
            foreach (var voter in voters)
            {
                // Each send has its own try, so one voter's failure is logged as a warning and the
                // loop moves on to the next voter.
                try
                {
                    // The null-forgiving operator is backed by the u.Email != null filter in the
                    // users query above.
                    await _emailService.SendFeatureShippedEmailAsync(
                        voter.Email!,
                        voter.DisplayName,
                        featureTitle,
                        publicId,
                        releaseNotes,
                        cancellationToken);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to send shipped notification to voter {Email}", voter.Email);
                    // Continue with other voters even if one fails
                }
            }

            // voters.Count counts users found with a non-null email, including any whose send
            // failed in the loop.
            _logger.LogInformation("Shipped feature notifications sent to {Count} voters for {PublicId}", 
                voters.Count, publicId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to notify voters about shipped feature {PublicId}", publicId);
        }
    }

    /// <summary>
    /// Alerts admins about a feature with high vote count or weighted score.
    /// </summary>
    public async Task AlertAdminsAboutHighVoteFeatureAsync(
        string featureTitle,
        string publicId,
        int totalVotes,
        decimal weightedScore,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Check if this is a "high vote" feature
            if (totalVotes < HighVoteThreshold && weightedScore < HighWeightedScoreThreshold)
            {
                // Returns only when both values are below their thresholds. For example, 7 votes
                // with a score of 120 sends the alert, 10 votes with a score of 0 sends it (10 is
                // not below 10), and 9 votes with a score of 99.5 returns here.
                return;
            }

            // Get global admin emails (for cross-org features)
            var adminEmails = await _adminNotificationService.GetGlobalAdminEmailsAsync(cancellationToken);

            // High-vote alerts use the global admin list rather than an organization's, since this
            // method takes no organization id.
            if (adminEmails.Count == 0)
            {
                _logger.LogWarning("No global admin emails found - skipping high vote feature alert");
                return;
            }

            await _emailService.SendHighVoteFeatureAlertToAdminsAsync(
                adminEmails,
                featureTitle,
                publicId,
                totalVotes,
                weightedScore,
                cancellationToken);

            _logger.LogInformation("High vote feature alert sent to {Count} admins for {PublicId} ({Votes} votes, {Score} score)", 
                adminEmails.Count, publicId, totalVotes, weightedScore);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send high vote feature alert for {PublicId}", publicId);
        }
    }

    /// <summary>
    /// Alerts admins about significant NPS score changes.
    /// </summary>
    public async Task AlertAdminsAboutNpsScoreAsync(
        decimal currentNpsScore,
        decimal previousNpsScore,
        int responseCount,
        string alertType,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // No threshold is applied in this method; it sends whenever global admin addresses
            // exist. alertType is passed through to the email service and the log without any
            // checks.
            var adminEmails = await _adminNotificationService.GetGlobalAdminEmailsAsync(cancellationToken);

            if (adminEmails.Count == 0)
            {
                _logger.LogWarning("No global admin emails found - skipping NPS alert");
                return;
            }

            await _emailService.SendNpsScoreAlertToAdminsAsync(
                adminEmails,
                currentNpsScore,
                previousNpsScore,
                responseCount,
                alertType,
                cancellationToken);

            _logger.LogInformation("NPS score alert ({AlertType}) sent to {Count} admins: {Score}", 
                alertType, adminEmails.Count, currentNpsScore);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send NPS score alert");
        }
    }

    /// <summary>
    /// Sends a dedicated "bug fixed" notification to the reporter.
    /// </summary>
    public async Task SendBugReportFixedNotificationAsync(
        Guid userId,
        string bugTitle,
        string publicId,
        string fixedInVersion,
        string? releaseNotesUrl,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Unlike the other single-user methods, this one builds its own subject and HTML body
            // and sends them through the generic SendEmailAsync.
            var user = await GetUserInfoAsync(userId, cancellationToken);
            if (user == null)
            {
                _logger.LogWarning("Cannot send bug fixed notification - user {UserId} not found", userId);
                return;
            }

            var subject = $"Your bug report has been fixed - {publicId}";
            // Every interpolated value is passed through WebUtility.HtmlEncode, the release-notes
            // URL included, since the URL sits inside a single-quoted href. HtmlEncode also
            // escapes single quotes. The link paragraph is left out when the URL is null or empty.
            var body = $@"
<h2>Great news, {WebUtility.HtmlEncode(user.DisplayName)}!</h2>
<p>The bug you reported has been fixed.</p>
<table style='margin: 20px 0;'>
<tr><td><strong>Bug:</strong></td><td>{WebUtility.HtmlEncode(bugTitle)}</td></tr>
<tr><td><strong>Reference:</strong></td><td>{WebUtility.HtmlEncode(publicId)}</td></tr>
<tr><td><strong>Fixed in Version:</strong></td><td>{WebUtility.HtmlEncode(fixedInVersion)}</td></tr>
</table>
{(string.IsNullOrEmpty(releaseNotesUrl) ? "" : $"<p><a href='{WebUtility.HtmlEncode(releaseNotesUrl)}'>View Release Notes</a></p>")}
<p>Thank you for helping us improve NorraTia!</p>
<p>The NorraTia Team</p>";

            // Because the outer catch swallows send failures, NotifyFollowersAboutBugFixAsync can
            // call this method in a loop without one failure ending the loop.
            await _emailService.SendEmailAsync(user.Email, subject, body, true, cancellationToken);

            _logger.LogInformation("Bug fixed notification sent to {Email} for report {PublicId} (v{Version})", 
                user.Email, publicId, fixedInVersion);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send bug fixed notification for {PublicId}", publicId);
        }
    }

    /// <summary>
    /// Notifies all followers of a bug report that it has been fixed.
    /// </summary>
    public async Task NotifyFollowersAboutBugFixAsync(
        Guid bugReportId,
        string bugTitle,
        string publicId,
        string fixedInVersion,
        string? releaseNotesUrl,
        CancellationToken cancellationToken = default)
    {
        // Only followers with NotifyOnStatusChange set and no DeletedAt are selected. Unlike the
        // voter query, there is no Distinct, so duplicate follower rows for one user would produce
        // duplicate emails.
        try
        {
            // Get all followers who want status change notifications
            var followerUserIds = await _context.BugReportFollowers
                .AsNoTracking()
                .Where(f => f.BugReportId == bugReportId && f.NotifyOnStatusChange && f.DeletedAt == null)
                .Select(f => f.UserId)
                .ToListAsync(cancellationToken);

            // An empty follower list returns here with a debug log only.
            if (followerUserIds.Count == 0)
            {
                _logger.LogDebug("No followers to notify for bug report {PublicId}", publicId);
                return;
            }

            // Send notification to each follower
            foreach (var userId in followerUserIds)
            {
                // Calls run one after another, each doing its own user lookup. Per-follower
                // failures are caught and logged inside SendBugReportFixedNotificationAsync.
                await SendBugReportFixedNotificationAsync(
                    userId, bugTitle, publicId, fixedInVersion, releaseNotesUrl, cancellationToken);
            }

            // The count is follower rows found, including any whose user was missing or whose send
            // failed.
            _logger.LogInformation("Bug fix notifications sent to {Count} followers for {PublicId}", 
                followerUserIds.Count, publicId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to notify followers about bug fix for {PublicId}", publicId);
        }
    }

    /// <summary>
    /// Notifies the given followers of a bug report that a comment was added.
    /// </summary>
    public async Task NotifyFollowersAboutCommentAsync(
        IReadOnlyList<Guid> followerUserIds,
        string bugTitle,
        string publicId,
        CancellationToken cancellationToken = default)
    {
        // Each follower gets its own try, so one bad address never stops the others.
        foreach (var userId in followerUserIds)
        {
            // The try sits inside the loop, around each follower, so a lookup or send failure for
            // one user is logged and the next user is still processed.
            try
            {
                var user = await GetUserInfoAsync(userId, cancellationToken);
                if (user == null)
                {
                    _logger.LogWarning("Cannot send bug comment notification - user {UserId} not found", userId);
                    // continue rather than return, so a missing user skips only that follower.
                    continue;
                }

                // Built inline like the bug-fixed email, with each interpolated value HTML-encoded
                // in the body below.
                var subject = $"New comment on a bug report you follow - {publicId}";
                var body = $@"
<h2>Hi {WebUtility.HtmlEncode(user.DisplayName)},</h2>
<p>A new comment was added to a bug report you follow.</p>
<table style='margin: 20px 0;'>
<tr><td><strong>Bug:</strong></td><td>{WebUtility.HtmlEncode(bugTitle)}</td></tr>
<tr><td><strong>Reference:</strong></td><td>{WebUtility.HtmlEncode(publicId)}</td></tr>
</table>
<p>The NorraTia Team</p>";

                await _emailService.SendEmailAsync(user.Email, subject, body, true, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send bug comment notification for {PublicId}", publicId);
            }
        }
    }

    /// <summary>
    /// Gets user info for email notifications.
    /// </summary>
    private async Task<UserInfo?> GetUserInfoAsync(Guid userId, CancellationToken cancellationToken)
    {
        // AsNoTracking and the projection keep this to a read of two fields with no tracked
        // entity. FirstOrDefaultAsync yields null when no row matches. DisplayName falls back to
        // UserName and then to "User": a null DisplayName with UserName "jdoe" gives "jdoe", and
        // both null gives "User".
        return await _context.Users
            .AsNoTracking()
            .Where(u => u.Id == userId)
            .Select(u => new UserInfo
            {
                Email = u.Email ?? string.Empty,
                DisplayName = u.DisplayName ?? u.UserName ?? "User"
            })
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Private projection target for GetUserInfoAsync, holding only the two values the emails need.
    /// </summary>
    private class UserInfo
    {
        /// <summary>
        /// Defaults to empty, and the query also maps a null Email to empty, so callers never get a
        /// null address from the lookup.
        /// </summary>
        public string Email { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
    }
}
