/*
 * Erases or anonymizes one account's data across the shared EF Core context, the identity store
 * and Stripe. Social content written by the user is overwritten with placeholder text. Rows that
 * only link the user to others are hard-deleted. The organization's billing rows are scrubbed,
 * then its Stripe subscription and customer are removed. After that come memberships, the
 * organization's soft-delete and the removal of the identity user. Each method saves through
 * _context before it returns. The final identity step depends on DeleteAllUserChildRecordsAsync
 * emptying or nulling every raw-SQL reference to the user before UserManager.DeleteAsync runs.
 */
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Account;

public partial class ProcessAccountDeletionsCommandHandler : ICommandHandler<ProcessAccountDeletionsCommand, ProcessAccountDeletionsResult>
{
    /// <summary>
    /// Loads each affected set with IgnoreQueryFilters, so rows hidden by global query filters are
    /// changed or removed as well. The method saves twice: once after the text overwrites and once
    /// after all the RemoveRange calls.
    /// </summary>
    private async Task AnonymizeSocialDataAsync(Guid orgId, Guid userId, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Phase 4: Anonymizing social data for user {UserId}", userId);

        // Anonymize forum comments
        var comments = await _context.ClubPostComments.IgnoreQueryFilters()
            .Where(c => c.UserId == userId)
            .ToListAsync(cancellationToken);
        // Comments are kept and only their text is replaced, so the rows and any replies to them
        // stay in place.
        foreach (var c in comments)
            c.Content = "[Deleted]";

        // Anonymize forum posts
        var posts = await _context.ClubPosts.IgnoreQueryFilters()
            .Where(p => p.AuthorId == userId)
            .ToListAsync(cancellationToken);
        foreach (var p in posts)
        {
            // Both title and body are overwritten; the post keeps its AuthorId.
            p.Title = "[Deleted]";
            p.Content = "[Deleted]";
        }

        // Anonymize chat messages
        var chatMessages = await _context.ChatMessages.IgnoreQueryFilters()
            .Where(cm => cm.UserId == userId)
            .ToListAsync(cancellationToken);
        foreach (var cm in chatMessages)
            _context.Entry(cm).Property("Message").CurrentValue = "[This message was deleted]";
        // Commits the text anonymization before any removals are staged, so these edits are
        // already stored if a later query in this method throws.
        await _context.SaveChangesAsync(cancellationToken);

        // Hard-delete likes (user reference)
        var likes = await _context.Likes.IgnoreQueryFilters()
            .Where(l => l.UserId == userId).ToListAsync(cancellationToken);
        // Removes every like row for this user, which may belong to any organization.
        _context.Likes.RemoveRange(likes);

        // Forum-post likes are kept in their own set and are cleared separately from the general
        // likes above.
        var clubPostLikes = await _context.ClubPostLikes.IgnoreQueryFilters()
            .Where(l => l.UserId == userId).ToListAsync(cancellationToken);
        _context.ClubPostLikes.RemoveRange(clubPostLikes);

        // Hard-delete follows
        var follows = await _context.Connections.IgnoreQueryFilters()
            .Where(uf => uf.FollowerUserId == userId || uf.FollowedUserId == userId)
            .ToListAsync(cancellationToken);
        _context.Connections.RemoveRange(follows);

        // Hard-delete blocks
        var blocks = await _context.UserBlocks.IgnoreQueryFilters()
            .Where(ub => ub.BlockerUserId == userId || ub.BlockedUserId == userId)
            .ToListAsync(cancellationToken);
        _context.UserBlocks.RemoveRange(blocks);

        // Hard-delete org-scoped social data
        var publicPages = await _context.PublicRailroadPages.IgnoreQueryFilters()
            .Where(p => p.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        _context.PublicRailroadPages.RemoveRange(publicPages);

        // Commits all the staged removals from this method in one save.
        await _context.SaveChangesAsync(cancellationToken);
        _logger.LogInformation("Phase 4 complete for user {UserId}", userId);
    }

    /// <summary>
    /// Clears user links and wording from this organization's billing rows and commits that before
    /// it calls Stripe. Stripe failures are logged and swallowed, so the database changes stay
    /// saved and the method still completes when Stripe rejects a call.
    /// </summary>
    private async Task AnonymizeBillingDataAsync(Organization org, Guid? userId, CancellationToken cancellationToken)
    {
        var orgId = org.Id;
        _logger.LogInformation("Phase 5: Anonymizing billing data for org {OrgId}", orgId);

        // Anonymize usage events (clear user reference)
        var usageEvents = await _context.UsageEvents.IgnoreQueryFilters()
            .Where(ue => ue.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        // Nulls UserId on every usage event of the organization, not only on the deleted user's
        // events. The events themselves and their other columns remain.
        foreach (var ue in usageEvents)
            _context.Entry(ue).Property("UserId").CurrentValue = null;

        // Anonymize billing transactions
        var transactions = await _context.BillingTransactions.IgnoreQueryFilters()
            .Where(bt => bt.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        // Transactions are kept with their amounts, and only the description text is replaced.
        foreach (var tx in transactions)
            _context.Entry(tx).Property("Description").CurrentValue = "[Deleted Account]";

        // Hard-delete org subscription (removes card/payment identifiers)
        var subscriptions = await _context.OrganizationSubscriptions.IgnoreQueryFilters()
            .Where(os => os.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        // Subscription rows are removed outright rather than anonymized.
        _context.OrganizationSubscriptions.RemoveRange(subscriptions);

        // Anonymize founding membership
        var foundingMembers = await _context.FoundingMembers.IgnoreQueryFilters()
            .Where(fm => fm.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        foreach (var fm in foundingMembers)
            fm.Deactivate("Account deleted");

        // Saves before the network calls below, so a slow or failing Stripe request cannot undo
        // the local anonymization.
        await _context.SaveChangesAsync(cancellationToken);

        // Cancel Stripe subscription and delete customer
        if (!string.IsNullOrEmpty(org.StripeSubscriptionId))
        {
            try
            {
                // Asks for immediate cancellation rather than cancellation at the end of the
                // period.
                await _stripeService.CancelSubscriptionAsync(
                    org.StripeSubscriptionId, immediately: true, cancellationToken);
                _logger.LogInformation(
                    "Cancelled Stripe subscription {SubId} for org {OrgId}",
                    org.StripeSubscriptionId, orgId);
            }
            catch (Exception ex)
            {
                // Logged only as a warning, because the subscription may already be gone on
                // Stripe's side. Execution continues to the customer deletion.
                _logger.LogWarning(ex,
                    "Failed to cancel Stripe subscription {SubId} for org {OrgId} — may already be cancelled",
                    org.StripeSubscriptionId, orgId);
            }
        }

        // Checked on its own, so a customer is still deleted when the organization has no
        // subscription ID.
        if (!string.IsNullOrEmpty(org.StripeCustomerId))
        {
            try
            {
                await _stripeService.DeleteCustomerAsync(org.StripeCustomerId, cancellationToken);
                _logger.LogInformation(
                    "Deleted Stripe customer {CustomerId} for org {OrgId}",
                    org.StripeCustomerId, orgId);
            }
            catch (Exception ex)
            {
                // This failure is logged at Error level rather than Warning and is not rethrown,
                // so the identity phase still runs.
                _logger.LogError(ex,
                    "Failed to delete Stripe customer {CustomerId} for org {OrgId}",
                    org.StripeCustomerId, orgId);
            }
        }

        _logger.LogInformation("Phase 5 complete for org {OrgId}", orgId);
    }

    /// <summary>
    /// Order matters here. Memberships go first, then the organization's home-user link, then the
    /// organization is soft-deleted, and only then is the identity user removed. When userId is
    /// null, only the organization-side steps run.
    /// </summary>
    private async Task DeleteUserIdentityAsync(Organization org, Guid? userId, CancellationToken cancellationToken)
    {
        var orgId = org.Id;
        _logger.LogInformation("Phase 6: Deleting user identity for org {OrgId}", orgId);

        // Hard-delete org memberships FIRST (before ApplicationUser or Org cleanup)
        var memberships = await _context.OrganizationMemberships.IgnoreQueryFilters()
            .Where(om => om.OrganizationId == orgId)
            .ToListAsync(cancellationToken);
        // Removes every membership in this organization, including those of members other than the
        // deleted user.
        _context.OrganizationMemberships.RemoveRange(memberships);

        // Hard-delete ALL the user's remaining org memberships
        if (userId.HasValue)
        {
            // Reaches memberships the user holds in other organizations. Those organizations
            // themselves are left untouched.
            var otherMemberships = await _context.OrganizationMemberships.IgnoreQueryFilters()
                .Where(om => om.UserId == userId.Value && om.OrganizationId != orgId)
                .ToListAsync(cancellationToken);
            _context.OrganizationMemberships.RemoveRange(otherMemberships);
        }

        // Commits the membership removals before the raw SQL below, which runs outside the change
        // tracker.
        await _context.SaveChangesAsync(cancellationToken);

        // Clear Organization.HomeOrganizationUserId BEFORE
        // trying to delete the ApplicationUser.
        if (_context is DbContext dbContext)
        {
            // The {0} placeholder is sent as a database parameter, not spliced into the text. This
            // runs and commits at once and touches only this organization's row. It is skipped
            // without a log when _context is not a DbContext.
            await dbContext.Database.ExecuteSqlRawAsync(
                "UPDATE Organizations SET HomeOrganizationUserId = NULL WHERE Id = {0}",
                new object[] { orgId },
                cancellationToken);
        }

        // Soft-delete the organization itself
        org.DeletedAt = DateTime.UtcNow;
        org.DeletedBy = "system:account-deletion";
        // Persists DeletedAt and the DeletedBy marker set above. The organization row itself is
        // kept.
        await _context.SaveChangesAsync(cancellationToken);

        // Try hard-delete the ApplicationUser
        if (userId.HasValue)
        {
            // UserManager takes the key as a string, so the Guid is converted with ToString.
            var user = await _userManager.FindByIdAsync(userId.Value.ToString());
            if (user is null)
            {
                // Returns early, so the "Phase 6 complete" log below is not written in this case.
                _logger.LogWarning("ApplicationUser {UserId} not found — may have been previously deleted", userId.Value);
                return;
            }

            // Explicitly remove child records BEFORE calling Identity delete
            await DeleteAllUserChildRecordsAsync(userId.Value, cancellationToken);

            // Runs only after the child-record cleanup. Any reference that cleanup leaves behind
            // can make this report failure rather than throw.
            var deleteResult = await _userManager.DeleteAsync(user);
            if (deleteResult.Succeeded)
            {
                // A successful delete is logged at Warning level, not Information.
                _logger.LogWarning("Hard-deleted ApplicationUser {UserId} for org {OrgId}", userId.Value, orgId);
            }
            else
            {
                // Errors from IdentityResult are joined into one comma-separated string. For
                // example, two errors become "first, second".
                _logger.LogWarning("Hard-delete failed for {UserId}, falling back to anonymize. Errors: {Errors}",
                    userId.Value, string.Join(", ", deleteResult.Errors.Select(e => e.Description)));
                // The fallback gets the already loaded user object, so it does not look the user
                // up again.
                await AnonymizeUserAsync(user);
            }
        }

        // Reached when userId is null, after a successful delete and after the fallback, but not
        // after the early return above.
        _logger.LogInformation("Phase 6 complete for org {OrgId}", orgId);
    }

    /// <summary>
    /// Explicitly deletes child records that reference the user via FK before attempting
    /// UserManager.DeleteAsync, which would otherwise fail with FK constraint violations.
    /// Uses raw SQL to avoid needing DbSets for every possible user child table.
    /// </summary>
    private async Task DeleteAllUserChildRecordsAsync(Guid userId, CancellationToken cancellationToken)
    {
        // Without a DbContext the method logs and returns without deleting anything. The caller
        // still goes on to UserManager.DeleteAsync.
        if (_context is not DbContext dbContext)
        {
            _logger.LogError("Cannot execute raw SQL — IApplicationDbContext is not backed by DbContext");
            return;
        }

        // Tables where the user is the primary owner — delete ALL rows
        var deleteStatements = new[]
        {
            // Identity / Auth
            "DELETE FROM AspNetUserRoles WHERE UserId = {0}",
            "DELETE FROM AspNetUserClaims WHERE UserId = {0}",
            "DELETE FROM AspNetUserLogins WHERE UserId = {0}",
            "DELETE FROM AspNetUserTokens WHERE UserId = {0}",

            // User preferences & customization
            "DELETE FROM UserPreferences WHERE UserId = {0}",
            "DELETE FROM UserProfiles WHERE UserId = {0}",
            "DELETE FROM UserDashboardLayouts WHERE UserId = {0}",
            "DELETE FROM UserThemes WHERE UserId = {0}",
            "DELETE FROM UserColumnPreferences WHERE UserId = {0}",
            "DELETE FROM UserOnboardingProgress WHERE UserId = {0}",
            "DELETE FROM UserWalkthroughProgress WHERE UserId = {0}",

            // Gamification / Learning
            "DELETE FROM UserPoints WHERE UserId = {0}",
            "DELETE FROM UserAchievements WHERE UserId = {0}",
            "DELETE FROM UserActivityLogs WHERE UserId = {0}",
            "DELETE FROM UserOperationsProfiles WHERE UserId = {0}",
            "DELETE FROM UserMuseumFavorites WHERE UserId = {0}",

            // Notifications & subscriptions
            "DELETE FROM NotificationPreferences WHERE UserId = {0}",
            "DELETE FROM UserSession WHERE UserId = {0}",
            "DELETE FROM UserSessions WHERE UserId = {0}",
            "DELETE FROM LoginAudits WHERE UserId = {0}",
            "DELETE FROM SecurityEvents WHERE UserId = {0}",
            "DELETE FROM SecurityEvents WHERE PerformedBy = {0}",
            "DELETE FROM Notifications WHERE UserId = {0}",

            // Survey, email & push
            "DELETE FROM SurveyResponses WHERE UserId = {0}",
            "DELETE FROM EmailSubscriptions WHERE UserId = {0}",
            "DELETE FROM PushSubscriptions WHERE UserId = {0}",

            // Training
            "DELETE FROM KnowledgeStrengths WHERE UserId = {0}",
            "DELETE FROM LearnerProfiles WHERE UserId = {0}",
            "DELETE FROM LearningStreaks WHERE UserId = {0}",
            "DELETE FROM ModuleProgress WHERE UserId = {0}",
            "DELETE FROM TrainingXpLogs WHERE UserId = {0}",
            "DELETE FROM TrainingStudyGroupMembers WHERE UserId = {0}",
            "DELETE FROM StreakWagers WHERE UserId = {0}",
            "DELETE FROM OperatorCertifications WHERE UserId = {0}",

            // Puzzle
            "DELETE FROM PuzzleHintUsages WHERE UserId = {0}",
            "DELETE FROM PuzzleLeaderboardEntries WHERE UserId = {0}",
            "DELETE FROM PuzzleLeaderboards WHERE UserId = {0}",
            "DELETE FROM PuzzleStreaks WHERE UserId = {0}",

            // Operations & Scheduling
            "DELETE FROM OperationsSchedules WHERE UserId = {0}",

            // Social (user-owned)
            "DELETE FROM PostLikes WHERE UserId = {0}",
            "DELETE FROM PostShares WHERE UserId = {0}",
            "DELETE FROM PostComments WHERE AuthorId = {0}",
            "DELETE FROM UserPosts WHERE AuthorId = {0}",
            "DELETE FROM ThreadLikes WHERE UserId = {0}",
            "DELETE FROM ActivityLikes WHERE UserId = {0}",
            "DELETE FROM Likes WHERE UserId = {0}",
            "DELETE FROM UserFollows WHERE FollowerUserId = {0} OR FollowedUserId = {0}",
            "DELETE FROM UserBlocks WHERE BlockerUserId = {0} OR BlockedUserId = {0}",

            // Messages
            "DELETE FROM ConversationParticipants WHERE UserId = {0}",
            "DELETE FROM Wires WHERE UserId = {0}",
            "DELETE FROM PrivateMessages WHERE SenderId = {0}",
            "DELETE FROM PrivateWires WHERE FromUserId = {0} OR ToUserId = {0}",

            // Telegraph
            "DELETE FROM TelegraphOperatorProgress WHERE UserId = {0}",
            "DELETE FROM TelegramAccountLinks WHERE UserId = {0}",
            "DELETE FROM LineMemberships WHERE UserId = {0}",

            // Bug reporting
            "DELETE FROM BugReportVotes WHERE UserId = {0}",
            "DELETE FROM BugReportFollowers WHERE UserId = {0}",
            "DELETE FROM BugReportComments WHERE UserId = {0}",

            // Other user-scoped
            "DELETE FROM MarketplaceNotifications WHERE UserId = {0}",
            "DELETE FROM SavedSearches WHERE UserId = {0}",
            "DELETE FROM AiChatConversations WHERE UserId = {0}",
            "DELETE FROM ApiKeys WHERE UserId = {0}",
            "DELETE FROM PlatformTalks WHERE UserId = {0}",
            "DELETE FROM PublicAccessTokens WHERE CreatedById = {0}",
            "DELETE FROM ClubEventAttendees WHERE UserId = {0}",
            "DELETE FROM Wishlists WHERE UserId = {0}",
            "DELETE FROM StripeConnectedAccounts WHERE UserId = {0}",
            "DELETE FROM GeneratedDocuments WHERE GeneratedByUserId = {0}",

            // Public pages & user content
            "DELETE FROM PublicPageFollowers WHERE UserId = {0}",
            "DELETE FROM PublicPageComments WHERE UserId = {0}",
            "DELETE FROM PublicPageEventRsvps WHERE UserId = {0}",
            "DELETE FROM PublicPageNewsletters WHERE UserId = {0}",

            // Account controls (moderation records tied to user)
            "DELETE FROM UserBans WHERE UserId = {0}",
            "DELETE FROM UserReports WHERE ReportedUserId = {0} OR ReportingUserId = {0}",
            "DELETE FROM PlayerReports WHERE ReporterId = {0} OR ReportedPlayerId = {0}",

            "DELETE FROM UserFeatureOverrides WHERE UserId = {0}",

            // Org membership records owned by user
            "DELETE FROM OrganizationMemberships WHERE UserId = {0}",
        };

        // Tables where user is actor/created_by — nullify the column rather than delete the row
        var nullifyStatements = new[]
        {
            "UPDATE Notifications SET SenderId = NULL WHERE SenderId = {0}",
            "UPDATE WireLines SET PostedBy = NULL WHERE PostedBy = {0}",
            "UPDATE WireLines SET HiddenBy = NULL WHERE HiddenBy = {0}",
            "UPDATE OrganizationInvitations SET InvitedBy = NULL WHERE InvitedBy = {0}",
            "UPDATE Organizations SET HomeOrganizationUserId = NULL WHERE HomeOrganizationUserId = {0}",
            "UPDATE BugReports SET AssignedTo = NULL WHERE AssignedTo = {0}",

            // GDPR: account controls records (nullify actor, preserve records for audit)
            "UPDATE PlayerReports SET ReviewedBy = NULL WHERE ReviewedBy = {0}",
            "UPDATE PlayerReports SET AssignedToModeratorId = NULL WHERE AssignedToModeratorId = {0}",
            "UPDATE UserReports SET ReviewedBy = NULL WHERE ReviewedBy = {0}",
            "UPDATE UserBans SET BannedById = NULL WHERE BannedById = {0}",
            "UPDATE UserBans SET RevokedById = NULL WHERE RevokedById = {0}",
            "UPDATE UserBans SET AppealReviewedById = NULL WHERE AppealReviewedById = {0}",
            "UPDATE ModerationLogs SET ModeratorId = NULL WHERE ModeratorId = {0}",
            "UPDATE ModerationLogs SET ReversedById = NULL WHERE ReversedById = {0}",
            "UPDATE ModerationActions SET TargetUserId = NULL WHERE TargetUserId = {0}",
            "UPDATE VolunteerHours SET ApprovedBy = NULL WHERE ApprovedBy = {0}",
            "UPDATE ValuationHistories SET UserAdjustedBy = NULL WHERE UserAdjustedBy = {0}",
            "UPDATE LocationHistories SET MovedById = NULL WHERE MovedById = {0}",
            "UPDATE MarketplaceListings SET BuyerId = NULL WHERE BuyerId = {0}",
            "UPDATE MarketplaceListings SET CurrentBidderId = NULL WHERE CurrentBidderId = {0}",
            "UPDATE EquipmentLoans SET CheckedOutById = NULL WHERE CheckedOutById = {0}",
            "UPDATE EquipmentLoans SET ReturnedToId = NULL WHERE ReturnedToId = {0}",
            "UPDATE TrainingChallenges SET WinnerId = NULL WHERE WinnerId = {0}",
            "UPDATE TelegramLinkCodes SET UsedByUserId = NULL WHERE UsedByUserId = {0}",
            "UPDATE LineMemberships SET InvitedBy = NULL WHERE InvitedBy = {0}",
            "UPDATE EmailLogs SET SentBy = NULL WHERE SentBy = {0}",
            "UPDATE EmailTemplateVersions SET ChangedBy = NULL WHERE ChangedBy = {0}",
            "UPDATE AdminInvitations SET InvitedBy = NULL WHERE InvitedBy = {0}",
            "UPDATE AdminInvitations SET AcceptedByUserId = NULL WHERE AcceptedByUserId = {0}",
            "UPDATE AdminInvitations SET RevokedBy = NULL WHERE RevokedBy = {0}",
            "UPDATE WishlistItems SET ClaimedBy = NULL WHERE ClaimedBy = {0}",
            "UPDATE PromotionalCodeUsage SET UsedBy = NULL WHERE UsedBy = {0}",
        };

        // Sums the row counts returned by each statement. Statements that are skipped add nothing.
        var totalDeleted = 0;
        var totalNullified = 0;
        // The messages SQL Server and SQLite give for a table or column that does not exist.
        const string MissingTableOrColumn = "Invalid (object|column) name|no such (table|column)";

        // Each statement runs on its own and commits on its own, so a table or column this
        // deployment lacks is logged at Debug level and the loop moves on. Any other error, and
        // cancellation, ends the deletion of this organization.
        foreach (var sql in deleteStatements)
        {
            try
            {
                // Every statement gets the same single parameter array. Where {0} appears twice,
                // as in the OR filters, both uses bind to userId.
                var rows = await dbContext.Database.ExecuteSqlRawAsync(sql, new object[] { userId }, cancellationToken);
                // Rows removed by earlier statements stay removed if a later statement throws,
                // because no transaction spans the loop.
                totalDeleted += rows;
            }
            catch (DbException ex) when (Regex.IsMatch(ex.Message, MissingTableOrColumn))
            {
                // Table or column might not exist in all deployments — log and continue
                _logger.LogDebug(ex, "Skipping delete statement (table may not exist): {Sql}", sql);
            }
        }

        // Runs after every delete statement. Rows already deleted above, such as the user's own
        // UserBans rows, are gone before actor columns on the remaining rows are nulled.
        foreach (var sql in nullifyStatements)
        {
            try
            {
                // This also nulls HomeOrganizationUserId on any organization pointing at this
                // user, not only on the organization cleared in DeleteUserIdentityAsync.
                var rows = await dbContext.Database.ExecuteSqlRawAsync(sql, new object[] { userId }, cancellationToken);
                totalNullified += rows;
            }
            catch (DbException ex) when (Regex.IsMatch(ex.Message, MissingTableOrColumn))
            {
                // Uses the same filter as the delete loop, so only missing-table or missing-column
                // errors are skipped.
                _logger.LogDebug(ex, "Skipping nullify statement (table may not exist): {Sql}", sql);
            }
        }

        // Written once per call with both totals. It is not reached when an unmatched error
        // propagates from either loop.
        _logger.LogInformation(
            "User child record cleanup for {UserId}: {Deleted} rows deleted, {Nullified} rows nullified",
            userId, totalDeleted, totalNullified);
    }
}
