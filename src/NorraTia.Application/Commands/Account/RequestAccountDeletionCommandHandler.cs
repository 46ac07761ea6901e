/*
 * Handles a signed-in user's request to delete their account by running checks in a fixed order,
 * then putting their home organization into a pending-deletion state. The current user's id drives
 * every query. An existing pending deletion is reported first. Next, owned business or enterprise
 * organizations with no other active owner block the request, and sole ownership of a family
 * organization requires a typed confirmation. If these pass, the home membership is found, the
 * organization is marked for deletion, other active memberships are ended, the identity user is
 * locked out with no end, and any subscription is cancelled before the changes are saved.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Account;

/// <summary>
/// Handler for requesting account deletion
/// </summary>
public class RequestAccountDeletionCommandHandler : ICommandHandler<RequestAccountDeletionCommand, RequestAccountDeletionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IStripeService _stripeService;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<RequestAccountDeletionCommandHandler> _logger;
    /// <summary>
    /// Added to the current UTC time to give the reported deletion date, and also returned to the
    /// caller as the grace period length.
    /// </summary>
    private const int GracePeriodDays = 30;

    public RequestAccountDeletionCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IStripeService stripeService,
        UserManager<ApplicationUser> userManager,
        ILogger<RequestAccountDeletionCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _stripeService = stripeService;
        _userManager = userManager;
        _logger = logger;
    }

    /// <summary>
    /// Returns a result object in every case rather than throwing: early failures carry flags such
    /// as AlreadyPending, BlockedOrganizations or RequiresFamilyConfirmation, and success carries
    /// the scheduled date.
    /// </summary>
    public async Task<RequestAccountDeletionResult> HandleAsync(RequestAccountDeletionCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Every lookup below is scoped to this id, so the handler only ever acts on the
            // caller's own memberships and organizations.
            var userId = _currentUserService.UserId;

            // Get the user's home organization
            var homeOrg = await _context.OrganizationMemberships
                .Include(om => om.Organization)
                .Where(om => om.UserId == userId && om.IsHomeOrganization && om.DeletedAt == null)
                .Select(om => om.Organization)
                .FirstOrDefaultAsync(cancellationToken);

            // Falls back to an organization that names the user as its home owner, for the case
            // where the membership lacks its home flag.
            if (homeOrg == null)
            {
                homeOrg = await _context.Organizations
                    .FirstOrDefaultAsync(o => o.IsHomeOrganization && o.HomeOrganizationUserId == userId && o.DeletedAt == null, cancellationToken);
            }

            // Check for pending deletion
            if (homeOrg != null && homeOrg.AccountStatus == AccountStatus.PendingDeletion && homeOrg.GracePeriodEndDate.HasValue)
            {
                // Counts as pending only when the status is PendingDeletion and a grace end date
                // is stored. The stored date is returned and nothing is modified.
                return new RequestAccountDeletionResult
                {
                    IsSuccess = false,
                    AlreadyPending = true,
                    ErrorMessage = "Account deletion is already pending.",
                    DeletionScheduledFor = homeOrg.GracePeriodEndDate.Value
                };
            }

            // --- ORG TRANSFER CHECK ---
            // Find all active org memberships where user is Owner (any org type)
            var ownedMemberships = await _context.OrganizationMemberships
                .IgnoreQueryFilters()
                .Include(om => om.Organization)
                .Where(om => om.UserId == userId && om.Role == OrganizationRole.Owner && om.DeletedAt == null
                    && (int)om.Status == 1) // Active status
                .ToListAsync(cancellationToken);

            // Check each owned business org for another active owner
            var blockedOrgs = new List<RequestAccountDeletionResult.BlockedOrganizationInfo>();
            // The owned memberships come from a query that ignores global filters but still
            // requires no DeletedAt and a status value of 1. This pass only looks at Business and
            // Enterprise organizations; family ones are handled in the second pass.
            foreach (var ownedMembership in ownedMemberships)
            {
                var orgType = ownedMembership.Organization.Type;
                if (orgType is not (OrganizationType.Business or OrganizationType.Enterprise))
                    continue;

                // Counts active owners other than the caller in the same organization. Zero means
                // no one would remain to own it.
                var otherOwnerCount = await _context.OrganizationMemberships
                    .IgnoreQueryFilters()
                    .CountAsync(om => om.OrganizationId == ownedMembership.OrganizationId
                        && om.UserId != userId
                        && om.Role == OrganizationRole.Owner
                        && om.DeletedAt == null
                        && (int)om.Status == 1, cancellationToken); // Active status

                // For example, if the user owns two business organizations and only one has a
                // co-owner, one blocked entry is added.
                if (otherOwnerCount == 0)
                {
                    blockedOrgs.Add(new RequestAccountDeletionResult.BlockedOrganizationInfo
                    {
                        Id = ownedMembership.OrganizationId,
                        Name = ownedMembership.Organization.Name,
                        Type = orgType.ToString(),
                        Reason = "Must transfer ownership before deleting account"
                    });
                }
            }

            // Every blocked organization is gathered first, so the caller gets the full list in
            // one response. Nothing has been changed at this point.
            if (blockedOrgs.Count > 0)
            {
                return new RequestAccountDeletionResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Account deletion is blocked. You must transfer ownership of the following organizations before deleting your account.",
                    BlockedOrganizations = blockedOrgs
                };
            }

            // --- FAMILY CASCADE CHECK ---
            // Check if user is sole owner of any Family org
            var familyOrgsToDelete = new List<OrganizationMembership>();
            // A second pass over the same owned memberships, counting other active owners of each
            // Family organization in the same way.
            foreach (var ownedMembership in ownedMemberships)
            {
                if (ownedMembership.Organization.Type != OrganizationType.Family)
                    continue;

                var otherMembers = await _context.OrganizationMemberships
                    .IgnoreQueryFilters()
                    .Where(om => om.OrganizationId == ownedMembership.OrganizationId
                        && om.UserId != userId
                        && om.Role == OrganizationRole.Owner
                        && om.DeletedAt == null
                        && (int)om.Status == 1)
                    .CountAsync(cancellationToken);

                if (otherMembers == 0)
                {
                    familyOrgsToDelete.Add(ownedMembership);
                }
            }

            // The comparison is exact and case-sensitive, so null or "delete family" fails. The
            // text is only demanded when at least one family organization has no other active
            // owner.
            if (familyOrgsToDelete.Count > 0 && command.FamilyConfirmationText != "DELETE FAMILY")
            {
                return new RequestAccountDeletionResult
                {
                    IsSuccess = false,
                    RequiresFamilyConfirmation = true,
                    ErrorMessage = "You are the sole owner of a Family organization. Type 'DELETE FAMILY' to confirm deletion of the family account and all associated data."
                };
            }

            // --- PRIMARY ORG GRACE PERIOD ---
            // Find the user's active home membership (the one we'll put into grace period)
            var membership = await _context.OrganizationMemberships
                .Include(om => om.Organization)
                .Where(om => om.UserId == userId && om.IsHomeOrganization && om.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            // This query does not ignore global filters, unlike the ownership queries above.
            if (membership == null)
            {
                // The membership can lack its IsHomeOrganization flag while the organization still
                // records the user as its home owner. Repair the flag so deletion can continue.
                var personalOrg = await _context.Organizations
                    .FirstOrDefaultAsync(o => o.IsHomeOrganization && o.HomeOrganizationUserId == userId && o.DeletedAt == null, cancellationToken);

                if (personalOrg != null)
                {
                    membership = await _context.OrganizationMemberships
                        .Include(om => om.Organization)
                        .FirstOrDefaultAsync(om => om.UserId == userId
                            && om.OrganizationId == personalOrg.Id
                            && om.DeletedAt == null, cancellationToken);

                    if (membership != null)
                    {
                        // The corrected flag is only tracked here. It reaches the database with
                        // the SaveChangesAsync call further down.
                        membership.DesignateAsHomeOrganization();
                        _logger.LogWarning(
                            "Repaired missing IsHomeOrganization flag on membership for user {UserId}, org {OrgId}",
                            userId, personalOrg.Id);
                    }
                }
            }

            // Still null when no organization names the user as home owner, or when the user has
            // no undeleted membership in it.
            if (membership == null)
            {
                _logger.LogWarning("Account deletion blocked: user {UserId} is not in their personal organization context", userId);
                return new RequestAccountDeletionResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Please switch to your personal organization before deleting your account."
                };
            }

            // Available because the membership queries include the Organization navigation.
            var org = membership.Organization;

            // Request deletion on the organization entity
            org.RequestDeletion();

            // End other active (non-home) memberships. The home membership is left out by id too,
            // as a repaired home flag above is not yet stored.
            var otherMemberships = await _context.OrganizationMemberships
                .IgnoreQueryFilters()
                .Where(om => om.UserId == userId && !om.IsHomeOrganization && om.Id != membership.Id && om.DeletedAt == null
                    && (int)om.Status == 1)
                .ToListAsync(cancellationToken);

            // Only memberships with status value 1 were loaded, so already-ended ones are not
            // ended again.
            foreach (var m in otherMemberships)
            {
                m.EndMembership("Account deletion requested");
            }

            // Use UserManager for Identity operations (permanent lockout)
            var user = await _userManager.FindByIdAsync(userId.ToString());
            // Returning here leaves the organization and membership changes unsaved by this
            // method, because its SaveChangesAsync call is not reached.
            if (user == null)
            {
                return new RequestAccountDeletionResult
                {
                    IsSuccess = false,
                    ErrorMessage = "User account not found. Please contact support."
                };
            }

            // Lockout must be enabled before an end date can take effect. DateTimeOffset.MaxValue
            // keeps the lockout from ever expiring on its own.
            await _userManager.SetLockoutEnabledAsync(user, true);
            await _userManager.SetLockoutEndDateAsync(user, DateTimeOffset.MaxValue);
            // Immediately cancel any Stripe subscription to stop billing
            if (!string.IsNullOrEmpty(org.StripeSubscriptionId))
            {
                // Cancellation is immediate rather than at period end. Any exception is logged and
                // swallowed so that saving and the success result still go ahead.
                try
                {
                    await _stripeService.CancelSubscriptionAsync(org.StripeSubscriptionId, immediately: true, cancellationToken);
                    _logger.LogInformation(
                        "Cancelled Stripe subscription {SubId} for user {UserId}",
                        org.StripeSubscriptionId, userId);
                }
                catch (Exception ex)
                {
                    // Non-blocking: deletion continues if cancellation fails
                    _logger.LogWarning(ex,
                        "Failed to cancel Stripe subscription {SubId} during account deletion for user {UserId} — will retry in cascade",
                        org.StripeSubscriptionId, userId);
                }
            }

            // Persist all changes
            await _context.SaveChangesAsync(cancellationToken);

            // Computed here from the current UTC time after saving. For example, a request made
            // now reports a date 30 days from now.
            var deletionDate = DateTime.UtcNow.AddDays(GracePeriodDays);

            // Logs at critical level with the email, scheduled date, grace length and number of
            // memberships ended, for auditing.
            _logger.LogCritical(
                "Account deletion requested for user {Email} (UserId: {UserId}). " +
                "Deletion scheduled for {DeletionDate}. " +
                "Grace period: {GracePeriodDays} days. " +
                "Non-home memberships ended: {MembershipsEnded}",
                _currentUserService.Email, userId, deletionDate, GracePeriodDays, otherMemberships.Count);

            return new RequestAccountDeletionResult
            {
                IsSuccess = true,
                DeletionScheduledFor = deletionDate,
                GracePeriodDays = GracePeriodDays
            };
        }
        catch (Exception ex)
        {
            // Catches every exception from any step, including a cancelled token, and turns it
            // into a generic failure result instead of rethrowing.
            _logger.LogError(ex, "Failed to process account deletion request for user {UserId}", _currentUserService.UserId);

            return new RequestAccountDeletionResult
            {
                IsSuccess = false,
                ErrorMessage = "An unexpected error occurred while processing your account deletion request. Please try again or contact support."
            };
        }
    }
}
