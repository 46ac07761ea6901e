/*
 * Handles content moderation for one tenant. Members report content, moderators review reports and
 * issue or revoke bans, banned users appeal, and two maintenance methods flag heavily reported
 * content and deactivate expired bans. Most methods take the caller and organization from the
 * current-user service, limit queries to that organization and to rows whose DeletedAt is null,
 * save through the shared TenantDbContext, and only then send notifications. Every public method
 * catches its own exceptions, logs them, and returns a Failure result, false, zero or nothing. Two
 * private helpers build a JSON snapshot of the reported content and alert an organization's
 * moderators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services
{
    /// <summary>
    /// Implementation of content moderation service
    /// </summary>
    public class ModerationService : IModerationService
    {
        /// <summary>
        /// The one context behind every query and save here. Entities loaded earlier in a call stay
        /// tracked, so the changes made on them are written by that call's later SaveChangesAsync.
        /// </summary>
        private readonly TenantDbContext _dbContext;
        /// <summary>
        /// Read afresh in each method rather than cached, so the user and organization always
        /// reflect the current request.
        /// </summary>
        private readonly ICurrentUserService _currentUserService;
        /// <summary>
        /// Used for user-facing messages. Single users get SendSystemNotificationAsync, and
        /// moderator groups get SendBulkNotificationAsync through NotifyModeratorsAsync.
        /// </summary>
        private readonly INotificationService _notificationService;
        private readonly ILogger<ModerationService> _logger;

        public ModerationService(
            TenantDbContext dbContext,
            ICurrentUserService currentUserService,
            INotificationService notificationService,
            ILogger<ModerationService> logger)
        {
            _dbContext = dbContext;
            _currentUserService = currentUserService;
            _notificationService = notificationService;
            _logger = logger;
        }

        /// <summary>
        /// Creates a report for the signed-in user after the authentication and duplicate checks.
        /// It fills in the organization, category, URL and snapshot, then saves the report before
        /// alerting moderators about high-priority reports. Any exception becomes a generic Failure
        /// result.
        /// </summary>
        public async Task<Result<ContentReport>> ReportContentAsync(
            ContentType contentType,
            Guid contentId,
            ReportReason reason,
            string description,
            string? category = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Checked before UserId and OrganizationId are read, so an anonymous caller never
                // reaches the database.
                if (!_currentUserService.IsAuthenticated)
                {
                    return Result<ContentReport>.Failure("User must be authenticated to report content");
                }

                var reporterId = _currentUserService.UserId;
                var organizationId = _currentUserService.OrganizationId;

                // Check for duplicate report
                var existingReport = await _dbContext.ContentReports
                    .FirstOrDefaultAsync(r => r.ReporterId == reporterId 
                        && r.ContentId == contentId 
                        && r.ContentType == contentType
                        && r.DeletedAt == null, cancellationToken);

                // The duplicate query matches on reporter, content type and content id only.
                // Status and organization are not part of it, so a user cannot report the same
                // content again while the earlier report exists and is not soft-deleted, even
                // after it has been reviewed.
                if (existingReport != null)
                {
                    _logger.LogWarning(
                        "Duplicate report attempt by user {UserId} for content {ContentId}", 
                        reporterId, contentId);
                    return Result<ContentReport>.Failure("You have already reported this content");
                }

                // Create the report
                var report = ContentReport.Create(
                    reporterId,
                    contentType,
                    contentId,
                    reason,
                    description);

                report.OrganizationId = organizationId;
                report.Category = category;
                // Builds a relative path from the lower-cased enum name. For example,
                // ContentType.Comment with an id gives "/comment/{id}".
                report.ContentUrl = $"/{contentType.ToString().ToLower()}/{contentId}";
                // Taken before the save, so the report keeps the content as it looked when it was
                // reported. The helper catches its own errors and returns an error JSON object
                // rather than throwing.
                report.ContentSnapshot = await CaptureContentSnapshotAsync(contentType, contentId, cancellationToken);

                // Saved before any moderator alert, so alerts only go out for a report that has
                // been written.
                _dbContext.ContentReports.Add(report);
                await _dbContext.SaveChangesAsync(cancellationToken);

                _logger.LogInformation(
                    "Content report {ReportId} created by user {UserId} for {ContentType} {ContentId}",
                    report.Id, reporterId, contentType, contentId);

                // Notify moderators for high priority reports
                if (report.Priority >= ModerationPriority.High)
                {
                    // Priority is read from the report that Create returned. The >= test relies on
                    // the enum's numeric order, so High and any level above it raise the alert.
                    // The helper swallows its own errors, so a failed alert does not turn a saved
                    // report into a Failure.
                    await NotifyModeratorsAsync(
                        organizationId,
                        "High Priority Content Report",
                        $"A high priority {reason} report has been submitted for {contentType} content. Please review promptly.",
                        cancellationToken);

                    _logger.LogWarning(
                        "High priority report created: {ReportId} - Reason: {Reason}",
                        report.Id, reason);
                }

                return Result<ContentReport>.Success(report);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating content report for {ContentType} {ContentId}", 
                    contentType, contentId);
                return Result<ContentReport>.Failure("Failed to create content report");
            }
        }

        /// <summary>
        /// Loads a report from the caller's organization and records the review decision on it.
        /// When the action is BannedUser and the report names a user, it also adds a temporary ban.
        /// One save covers both the review and the ban, and then the reporter and, if needed, the
        /// reported user are notified.
        /// </summary>
        public async Task<Result> ReviewReportAsync(
            Guid reportId,
            ModerationAction action,
            string notes,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var reviewerId = _currentUserService.UserId;
                var organizationId = _currentUserService.OrganizationId;

                var report = await _dbContext.ContentReports
                    .FirstOrDefaultAsync(r => r.Id == reportId 
                        && r.OrganizationId == organizationId 
                        && r.DeletedAt == null, cancellationToken);

                // Reports from other organizations and soft-deleted reports also land here,
                // because the query filtered them out.
                if (report == null)
                {
                    return Result.Failure("Report not found");
                }

                // Review the report
                report.Review(reviewerId, notes, action);

                // Take additional actions based on moderation decision
                if (action == ModerationAction.BannedUser && report.ReportedUserId.HasValue)
                {
                    // The ban is always a TemporaryBan ending seven days after the current UTC
                    // time, with the reviewer's notes folded into its reason. This path adds the
                    // ban directly, without the already-banned check or the ModerationLog entry
                    // that BanUserAsync writes.
                    var ban = UserBan.Create(
                        report.ReportedUserId.Value,
                        reviewerId,
                        BanType.TemporaryBan,
                        $"Moderation action: {notes}",
                        DateTime.UtcNow.AddDays(7)); // 7-day temporary ban

                    ban.OrganizationId = report.OrganizationId;
                    // Links the ban back to the report that caused it.
                    ban.RelatedReportId = reportId;
                    _dbContext.UserBans.Add(ban);
                }

                // The single save covers both the review changes on the tracked report and the new
                // ban, if any.
                await _dbContext.SaveChangesAsync(cancellationToken);

                _logger.LogInformation(
                    "Report {ReportId} reviewed by {ReviewerId} - Action: {Action}",
                    reportId, reviewerId, action);

                // Notify the reporter
                await _notificationService.SendSystemNotificationAsync(
                    report.ReporterId,
                    "Content Report Reviewed",
                    $"Your content report has been reviewed. Action taken: {action}",
                    cancellationToken);

                // Notify the reported user if action was taken
                if (report.ReportedUserId.HasValue && action != ModerationAction.NoActionNeeded)
                {
                    // The reported user is told about every outcome except NoActionNeeded, and
                    // only when the report recorded who that user is.
                    await _notificationService.SendSystemNotificationAsync(
                        report.ReportedUserId.Value,
                        "Content Moderation Notice",
                        $"Content you posted has been reviewed by moderators. Action: {action}",
                        cancellationToken);
                }

                return Result.Success();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error reviewing report {ReportId}", reportId);
                return Result.Failure("Failed to review report");
            }
        }

        /// <summary>
        /// Returns one page of pending reports for the caller's organization. The highest priority
        /// comes first, and reports of equal priority come oldest first. The reporter and
        /// reported-user entities are loaded with each report.
        /// </summary>
        public async Task<Result<List<ContentReport>>> GetModerationQueueAsync(
            ModerationPriority? minPriority = null,
            int pageNumber = 1,
            int pageSize = 20,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var organizationId = _currentUserService.OrganizationId;

                var query = _dbContext.ContentReports
                    .Where(r => r.OrganizationId == organizationId 
                        && r.Status == ReportStatus.Pending
                        && r.DeletedAt == null);

                // The filter is inclusive, so passing High keeps High and every higher level.
                if (minPriority.HasValue)
                {
                    query = query.Where(r => r.Priority >= minPriority.Value);
                }

                // pageNumber is 1-based. For example, pageNumber 3 with pageSize 20 skips 40 rows
                // and returns rows 41 to 60. A page past the end gives an empty list, not a
                // failure.
                var reports = await query
                    .OrderByDescending(r => r.Priority)
                    .ThenBy(r => r.CreatedAt)
                    .Skip((pageNumber - 1) * pageSize)
                    .Take(pageSize)
                    .Include(r => r.Reporter)
                    .Include(r => r.ReportedUser)
                    .ToListAsync(cancellationToken);

                _logger.LogInformation(
                    "Retrieved {Count} reports for moderation queue (page {Page})",
                    reports.Count, pageNumber);

                return Result<List<ContentReport>>.Success(reports);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving moderation queue");
                return Result<List<ContentReport>>.Failure("Failed to retrieve moderation queue");
            }
        }

        /// <summary>
        /// Issues a restriction of the given type on a user in the caller's organization. It
        /// rejects the call when the user already holds a live ban, saves the new ban, notifies the
        /// user, and then writes a ModerationLog entry in a second save.
        /// </summary>
        public async Task<Result<UserBan>> BanUserAsync(
            Guid userId,
            BanType banType,
            string reason,
            DateTime? endDate = null,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var issuedBy = _currentUserService.UserId;
                var organizationId = _currentUserService.OrganizationId;

                // Check if user is already banned
                var existingBan = await _dbContext.UserBans
                    .Where(b => b.UserId == userId 
                        && b.OrganizationId == organizationId 
                        && b.BanType != BanType.Warning
                        && b.BanType != BanType.MutedUser
                        && b.IsActive 
                        && !b.IsRevoked
                        && b.DeletedAt == null)
                    .FirstOrDefaultAsync(cancellationToken);

                // Warnings and mutes never block a new ban, because the query excludes them. The
                // stored IsActive flag is not enough on its own: the entity's IsCurrentlyActive
                // must also agree. Only the first matching row is checked.
                if (existingBan != null && existingBan.IsCurrentlyActive())
                {
                    return Result<UserBan>.Failure("User is already banned");
                }

                // Check for repeat offender status
                var previousBans = await _dbContext.UserBans
                    .Where(b => b.UserId == userId 
                        && b.OrganizationId == organizationId 
                        && b.DeletedAt == null)
                    .CountAsync(cancellationToken);

                // A null endDate is passed through unchanged, and the ban's own factory decides
                // what that means.
                var ban = UserBan.Create(userId, issuedBy, banType, reason, endDate);
                ban.OrganizationId = organizationId;

                _dbContext.UserBans.Add(ban);
                await _dbContext.SaveChangesAsync(cancellationToken);

                _logger.LogWarning(
                    "User {UserId} banned by {IssuedBy} - Type: {BanType}, Reason: {Reason}",
                    userId, issuedBy, banType, reason);

                // Notify the banned user
                await _notificationService.SendSystemNotificationAsync(
                    userId,
                    "Account Restriction Notice",
                    $"Your account has been restricted. Type: {banType}. Reason: {reason}" +
                    (endDate.HasValue ? $" Until: {endDate.Value:MMMM dd, yyyy}" : ""),
                    cancellationToken);

                // Log the moderation action
                var log = ModerationLog.Create(
                    issuedBy,
                    "UserBanned",
                    "User",
                    userId,
                    reason,
                    targetUserId: userId);
                
                log.OrganizationId = organizationId;
                // A PermanentBan is logged as Critical, and every other type as High.
                log.Severity = banType == BanType.PermanentBan ? "Critical" : "High";
                
                if (endDate.HasValue)
                {
                    // The duration is counted in whole days from now, and the cast truncates
                    // toward zero. For example, an end 7.6 days away gives 7. An end 0.5 days in
                    // the past gives 0, and one 2.3 days in the past gives -2.
                    log.SetDuration((int)(endDate.Value - DateTime.UtcNow).TotalDays);
                }

                _dbContext.ModerationLogs.Add(log);
                // A second save, because the log is created after the ban has been persisted and
                // the user notified.
                await _dbContext.SaveChangesAsync(cancellationToken);

                return Result<UserBan>.Success(ban);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error banning user {UserId}", userId);
                return Result<UserBan>.Failure("Failed to ban user");
            }
        }

        /// <summary>
        /// Revokes a ban in the caller's organization and then notifies the banned user. A ban that
        /// has already expired can still be revoked, as long as it is not already marked revoked.
        /// </summary>
        public async Task<Result> RevokeBanAsync(
            Guid banId,
            string reason,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var revokedBy = _currentUserService.UserId;
                var organizationId = _currentUserService.OrganizationId;

                var ban = await _dbContext.UserBans
                    .FirstOrDefaultAsync(b => b.Id == banId 
                        && b.OrganizationId == organizationId 
                        && b.DeletedAt == null, cancellationToken);

                if (ban == null)
                {
                    return Result.Failure("Ban not found");
                }

                // Checked before Revoke, so a second request gets a clear message instead of
                // revoking twice.
                if (ban.IsRevoked)
                {
                    return Result.Failure("Ban is already revoked");
                }

                ban.Revoke(revokedBy, reason);
                await _dbContext.SaveChangesAsync(cancellationToken);

                _logger.LogInformation(
                    "Ban {BanId} revoked by {RevokedBy} - Reason: {Reason}",
                    banId, revokedBy, reason);

                // Notify the user
                await _notificationService.SendSystemNotificationAsync(
                    ban.UserId,
                    "Account Restriction Lifted",
                    $"Your account restriction has been lifted. Reason: {reason}",
                    cancellationToken);

                return Result.Success();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error revoking ban {BanId}", banId);
                return Result.Failure("Failed to revoke ban");
            }
        }

        /// <summary>
        /// Lets the signed-in user appeal one of their own bans. The lookup matches on both ban id
        /// and owner, so a user cannot appeal another user's ban. After saving, it alerts the
        /// moderators of the ban's organization.
        /// </summary>
        public async Task<Result> AppealBanAsync(
            Guid banId,
            string reason,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var userId = _currentUserService.UserId;

                var ban = await _dbContext.UserBans
                    .FirstOrDefaultAsync(b => b.Id == banId && b.UserId == userId && b.DeletedAt == null, 
                        cancellationToken);

                if (ban == null)
                {
                    return Result.Failure("Ban not found");
                }

                // HasAppealed is tested before IsAppealable. A repeated appeal therefore reports
                // "already appealed" even when the ban was never appealable.
                if (ban.HasAppealed)
                {
                    return Result.Failure("Ban has already been appealed");
                }

                if (!ban.IsAppealable)
                {
                    return Result.Failure("This ban cannot be appealed");
                }

                ban.Appeal(reason);
                await _dbContext.SaveChangesAsync(cancellationToken);

                _logger.LogInformation(
                    "Ban {BanId} appealed by user {UserId}",
                    banId, userId);

                // Notify moderators
                await NotifyModeratorsAsync(
                    ban.OrganizationId,
                    "Ban Appeal Submitted",
                    $"A user has appealed their ban. Ban ID: {banId}. Please review the appeal.",
                    cancellationToken);

                return Result.Success();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error appealing ban {BanId}", banId);
                return Result.Failure("Failed to appeal ban");
            }
        }

        /// <summary>
        /// Lists the moderation log entries that target a user in the caller's organization, newest
        /// first. A user with no entries gets a successful empty list.
        /// </summary>
        public async Task<Result<List<ModerationLog>>> GetUserModerationHistoryAsync(
            Guid userId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                var organizationId = _currentUserService.OrganizationId;

                var history = await _dbContext.ModerationLogs
                    .Where(m => m.TargetUserId == userId 
                        && m.OrganizationId == organizationId
                        && m.DeletedAt == null)
                    .OrderByDescending(m => m.CreatedAt)
                    .ToListAsync(cancellationToken);

                return Result<List<ModerationLog>>.Success(history);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving moderation history for user {UserId}", userId);
                return Result<List<ModerationLog>>.Failure("Failed to retrieve moderation history");
            }
        }

        /// <summary>
        /// True when the user holds any non-deleted, active, unrevoked UserBans row in the given
        /// organization. Unlike BanUserAsync's check, this filter has no BanType condition. It
        /// relies on the stored IsActive flag, which CleanupExpiredActionsAsync clears, so an
        /// expired ban still matches until that cleanup runs. A database error returns false.
        /// </summary>
        public async Task<bool> IsUserBannedAsync(
            Guid userId, 
            Guid organizationId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                return await _dbContext.UserBans
                    .AnyAsync(b => b.UserId == userId 
                        && b.OrganizationId == organizationId
                        && b.IsActive 
                        && !b.IsRevoked
                        && b.DeletedAt == null, 
                        cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking ban status for user {UserId}", userId);
                return false;
            }
        }

        /// <summary>
        /// Same test as IsUserBannedAsync, limited to MutedUser rows. It also depends on cleanup
        /// for expiry, and a database error returns false.
        /// </summary>
        public async Task<bool> IsUserMutedAsync(
            Guid userId, 
            Guid organizationId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                return await _dbContext.UserBans
                    .AnyAsync(b => b.UserId == userId 
                        && b.OrganizationId == organizationId
                        && b.BanType == BanType.MutedUser
                        && b.IsActive 
                        && !b.IsRevoked
                        && b.DeletedAt == null, 
                        cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking mute status for user {UserId}", userId);
                return false;
            }
        }

        /// <summary>
        /// contentType must equal the enum's name exactly, for example "Comment", because it is
        /// compared with ContentType.ToString(). Only reviewed reports whose action was
        /// ContentFlagged count, which includes those auto-flagged by
        /// AutoModerateFlaggedContentAsync. No organization filter is applied.
        /// </summary>
        public async Task<bool> IsContentFlaggedAsync(
            Guid contentId, 
            string contentType,
            CancellationToken cancellationToken = default)
        {
            try
            {
                return await _dbContext.ContentReports
                    .AnyAsync(r => r.ContentId == contentId 
                        && r.ContentType.ToString() == contentType
                        && r.Status == ReportStatus.Reviewed
                        && r.ActionTaken == ModerationAction.ContentFlagged
                        && r.DeletedAt == null, 
                        cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking flagged status for content {ContentId}", contentId);
                return false;
            }
        }

        /// <summary>
        /// Counts every non-deleted Warning row for the user in the organization, whether or not it
        /// is still active or has been revoked. A database error returns zero.
        /// </summary>
        public async Task<int> GetUserWarningCountAsync(
            Guid userId,
            Guid organizationId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                return await _dbContext.UserBans
                    .CountAsync(b => b.UserId == userId 
                        && b.OrganizationId == organizationId
                        && b.BanType == BanType.Warning
                        && b.DeletedAt == null, 
                        cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving warning count for user {UserId}", userId);
                return 0;
            }
        }

        /// <summary>
        /// Finds content in the organization that has three or more pending reports and marks all
        /// of its pending reports as reviewed with ContentFlagged. For example, a comment with
        /// three pending reports has all three reviewed here, while content with two is left alone.
        /// All changes are written by one save at the end.
        /// </summary>
        public async Task AutoModerateFlaggedContentAsync(
            Guid organizationId,
            CancellationToken cancellationToken = default)
        {
            try
            {
                // Get all content with multiple reports
                var flaggedContentGroups = await _dbContext.ContentReports
                    .Where(r => r.OrganizationId == organizationId 
                        && r.Status == ReportStatus.Pending
                        && r.DeletedAt == null)
                    .GroupBy(r => new { r.ContentId, r.ContentType })
                    .Where(g => g.Count() >= 3) // 3+ reports
                    .Select(g => g.Key)
                    .ToListAsync(cancellationToken);

                // The grouped query returns only keys, so each group's reports are loaded again.
                // That per-content query filters on content id, content type and Pending status
                // only.
                foreach (var content in flaggedContentGroups)
                {
                    // Auto-review reports for content with 3+ reports
                    var reports = await _dbContext.ContentReports
                        .Where(r => r.ContentId == content.ContentId 
                            && r.ContentType == content.ContentType
                            && r.Status == ReportStatus.Pending)
                        .ToListAsync(cancellationToken);

                    foreach (var report in reports)
                    {
                        report.Review(Guid.Empty, "Auto-flagged due to multiple reports", 
                            ModerationAction.ContentFlagged);
                    }
                }

                // One save for every group. If it throws, the error is logged and the method
                // returns normally, so callers cannot see the failure.
                await _dbContext.SaveChangesAsync(cancellationToken);

                _logger.LogInformation(
                    "Auto-moderation processed {Count} flagged content items",
                    flaggedContentGroups.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in auto-moderation for organization {OrganizationId}", 
                    organizationId);
            }
        }

        /// <summary>
        /// Deactivates bans whose end date has passed, across all organizations. Permanent bans,
        /// revoked bans and bans with no EndDate are left untouched. An EndDate exactly equal to
        /// the current UTC time counts as expired.
        /// </summary>
        public async Task CleanupExpiredActionsAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // Find and deactivate expired bans
                var expiredBans = await _dbContext.UserBans
                    .Where(b => b.IsActive 
                        && !b.IsPermanent 
                        && !b.IsRevoked
                        && b.EndDate.HasValue 
                        && b.EndDate.Value <= DateTime.UtcNow
                        && b.DeletedAt == null)
                    .ToListAsync(cancellationToken);

                foreach (var ban in expiredBans)
                {
                    // Only the IsActive flag and UpdatedAt change, so the ban keeps its history
                    // for GetUserWarningCountAsync and audits.
                    ban.IsActive = false;
                    ban.UpdatedAt = DateTime.UtcNow;
                }

                await _dbContext.SaveChangesAsync(cancellationToken);

                _logger.LogInformation(
                    "Cleaned up {Count} expired bans",
                    expiredBans.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error cleaning up expired moderation actions");
            }
        }

        /// <summary>
        /// Stores a compact JSON copy of the reported item. It picks a table by content type and
        /// projects a few columns into an anonymous object. Listings and offers are both looked up
        /// in MarketplaceListings, AtlasPost in Wires, and any unmapped type yields null. On
        /// failure it returns an error object containing the exception message rather than
        /// throwing.
        /// </summary>
        private async Task<string> CaptureContentSnapshotAsync(
            ContentType contentType, 
            Guid contentId,
            CancellationToken cancellationToken)
        {
            try
            {
                // Capture snapshot based on content type
                object? content = contentType switch
                {
                    ContentType.AtlasPost => await _dbContext.Wires
                        .Where(w => w.Id == contentId)
                        .Select(w => new { w.Id, w.Content, w.UserId, w.CreatedAt, w.WireType })
                        .FirstOrDefaultAsync(cancellationToken),
                    
                    ContentType.Comment => await _dbContext.Comments
                        .Where(c => c.Id == contentId)
                        .Select(c => new { c.Id, c.Text, c.UserId, c.CreatedAt })
                        .FirstOrDefaultAsync(cancellationToken),
                    
                    ContentType.MarketplaceListing or ContentType.MarketplaceOffer => await _dbContext.MarketplaceListings
                        .Where(l => l.Id == contentId)
                        .Select(l => new { l.Id, l.Title, l.Description, l.SellerId, l.CreatedAt })
                        .FirstOrDefaultAsync(cancellationToken),
                    
                    ContentType.Photo => await _dbContext.Photos
                        .Where(p => p.Id == contentId)
                        .Select(p => new { p.Id, p.FileName, p.Url, p.Caption, p.UploadedById, p.CreatedAt })
                        .FirstOrDefaultAsync(cancellationToken),
                    
                    ContentType.UserProfile => await _dbContext.UserProfiles
                        .Where(p => p.Id == contentId)
                        .Select(p => new { p.Id, p.DisplayName, p.Bio, p.UserId })
                        .FirstOrDefaultAsync(cancellationToken),
                    
                    ContentType.RollingStock => await _dbContext.RollingStocks
                        .Where(r => r.Id == contentId)
                        .Select(r => new { r.Id, r.ReportingMark, r.RoadName, r.Name, r.OrganizationId, r.CreatedAt })
                        .FirstOrDefaultAsync(cancellationToken),
                    
                    _ => null
                };

                // Null covers both a missing row and an unmapped content type. This branch uses
                // default serializer options, so its property names stay PascalCase and the enum
                // is written as a number.
                if (content == null)
                {
                    return System.Text.Json.JsonSerializer.Serialize(new 
                    { 
                        Error = "Content not found",
                        ContentType = contentType,
                        ContentId = contentId
                    });
                }

                // The camelCase policy turns names such as CreatedAt into createdAt, and
                // WriteIndented false keeps the stored string on one line.
                return System.Text.Json.JsonSerializer.Serialize(content, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = false,
                    PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to capture content snapshot for {ContentType} {ContentId}", 
                    contentType, contentId);

                return System.Text.Json.JsonSerializer.Serialize(new 
                { 
                    Error = "Failed to capture snapshot",
                    Message = ex.Message
                });
            }
        }

        /// <summary>
        /// Sends one bulk system notification to every non-deleted Owner, Admin and Manager
        /// membership of the organization. Errors are logged as warnings and swallowed, so the
        /// calling report or appeal still succeeds.
        /// </summary>
        private async Task NotifyModeratorsAsync(
            Guid organizationId,
            string title,
            string message,
            CancellationToken cancellationToken)
        {
            try
            {
                // Get all organization owners and moderators
                var moderatorIds = await _dbContext.OrganizationMemberships
                    .Where(m => m.OrganizationId == organizationId 
                        && (m.Role == OrganizationRole.Owner 
                            || m.Role == OrganizationRole.Admin 
                            || m.Role == OrganizationRole.Manager)
                        && m.DeletedAt == null)
                    .Select(m => m.UserId)
                    .ToListAsync(cancellationToken);

                // With no matching members, the notification service is not called and nothing is
                // logged.
                if (moderatorIds.Any())
                {
                    await _notificationService.SendBulkNotificationAsync(
                        moderatorIds,
                        title,
                        message,
                        NotificationType.System,
                        cancellationToken);

                    _logger.LogDebug(
                        "Sent moderation notification to {Count} moderators",
                        moderatorIds.Count);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, 
                    "Failed to notify moderators for organization {OrganizationId}", 
                    organizationId);
            }
        }
    }
}
