/*
 * Lets the signed-in user withdraw a pending account deletion. The handler first looks for the
 * user's home-organization membership by the membership's IsHomeOrganization flag. Failing that,
 * it looks through the organization's HomeOrganizationUserId and sets the missing flag when only
 * this second lookup succeeds. It then requires the organization to be in PendingDeletion, cancels
 * the deletion on the organization, clears the user's lockout end date through UserManager and
 * saves. Every failure, including an exception, comes back as a result with IsSuccess false and a
 * user-facing message instead of a thrown error.
 */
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

/// <summary>
/// Carries no data: the handler takes the user id from ICurrentUserService.
/// </summary>
public class CancelAccountDeletionCommand : ICommand<CancelAccountDeletionResult>
{
}

public class CancelAccountDeletionResult
{
    public bool IsSuccess { get; set; }
    /// <summary>
    /// Set only when IsSuccess is false, and worded to be shown to the user.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

public class CancelAccountDeletionCommandHandler 
    : ICommandHandler<CancelAccountDeletionCommand, CancelAccountDeletionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly ILogger<CancelAccountDeletionCommandHandler> _logger;

    public CancelAccountDeletionCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        UserManager<ApplicationUser> userManager,
        ILogger<CancelAccountDeletionCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _userManager = userManager;
        _logger = logger;
    }

    public async Task<CancelAccountDeletionResult> HandleAsync(
        CancelAccountDeletionCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            // Every query below filters on this id, so the command only ever reaches the caller's
            // own memberships and organizations.
            var userId = _currentUserService.UserId;

            // Lock deletion cancel/inspect to the user's home org context.
            // This blocks attempts to cancel deletion while standing in a sub-org
            // (admin oversight), and uses IsHomeOrganization as the primary
            // signal with a HomeOrganizationUserId lookup as a self-heal fallback.
            var homeOrgMembership = await _context.OrganizationMemberships
                .Include(om => om.Organization)
                .FirstOrDefaultAsync(om => om.UserId == userId
                                            && om.IsHomeOrganization
                                            && om.DeletedAt == null, cancellationToken);

            if (homeOrgMembership == null)
            {
                // Try fallback to HomeOrganizationUserId with lazy repair
                var homeOrg = await _context.Organizations
                    .FirstOrDefaultAsync(o => o.IsHomeOrganization
                                                && o.HomeOrganizationUserId == userId
                                                && o.DeletedAt == null, cancellationToken);
                if (homeOrg != null)
                {
                    homeOrgMembership = await _context.OrganizationMemberships
                        .Include(om => om.Organization)
                        .FirstOrDefaultAsync(om => om.UserId == userId
                                                    && om.OrganizationId == homeOrg.Id
                                                    && om.DeletedAt == null, cancellationToken);

                    if (homeOrgMembership != null)
                    {
                        // Sets the flag on the tracked membership; it is written only by the
                        // SaveChangesAsync further down, so any return before that point leaves
                        // the repair unsaved.
                        homeOrgMembership.DesignateAsHomeOrganization();
                        _logger.LogWarning(
                            "Repaired missing IsHomeOrganization flag on membership for user {UserId}, org {OrgId}",
                            userId, homeOrg.Id);
                    }
                }
            }

            // Reached when neither lookup found a live membership, for example when the only home
            // membership has DeletedAt set.
            if (homeOrgMembership == null)
            {
                _logger.LogWarning(
                    "Cancel account deletion blocked: user {UserId} is not in their personal organization context",
                    userId);
                return new CancelAccountDeletionResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Please switch to your personal organization before managing account deletion."
                };
            }

            var organization = homeOrgMembership.Organization;

            // Any other status, such as Active, ends here with nothing saved.
            if (organization.AccountStatus != AccountStatus.PendingDeletion)
            {
                return new CancelAccountDeletionResult
                {
                    IsSuccess = false,
                    ErrorMessage = "No pending deletion request found for this account."
                };
            }

            // Don't require password: only requires that the requester is authenticated.
            organization.CancelDeletion();

            // UserManager takes the id as a string, hence ToString on the current user id.
            var user = await _userManager.FindByIdAsync(userId.ToString());
            if (user == null)
            {
                return new CancelAccountDeletionResult
                {
                    IsSuccess = false,
                    ErrorMessage = "User account not found. Please contact support."
                };
            }

            // A null end date removes any lockout on the user.
            await _userManager.SetLockoutEndDateAsync(user, null);

            // Persists the organization's cancelled deletion together with any membership flag
            // repair made above.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Account deletion cancelled for user {Email} (UserId: {UserId}). Account restored to Active status.",
                _currentUserService.Email,
                userId);

            return new CancelAccountDeletionResult
            {
                IsSuccess = true
            };
        }
        catch (Exception ex)
        {
            // Reads the id from the service again because userId is scoped to the try block.
            _logger.LogError(ex, "Failed to cancel account deletion for user {UserId}", _currentUserService.UserId);
            
            return new CancelAccountDeletionResult
            {
                IsSuccess = false,
                ErrorMessage = "An unexpected error occurred while cancelling the deletion request. Please try again or contact support."
            };
        }
    }
}
