/*
 * Accepts an organization invitation on behalf of a user, identified by the invitation token. The
 * handler loads the invitation with its organization and rejects it in a fixed order: not found,
 * already accepted, declined, revoked, then expired. If the user has no home organization
 * membership yet, it adds a home organization, a home membership and, when a Starter plan exists,
 * a subscription. It then either marks the invitation accepted for an existing member or adds a
 * new membership from the invitation's roles. Nothing is written until a single SaveChangesAsync,
 * so the home organization records and the acceptance are saved together, and any exception
 * becomes an Error result.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Organizations;



/// <summary>
/// Input for accepting an invitation: the token taken from the invitation and the id of the user
/// who is accepting it.
/// </summary>
public class AcceptInvitationCommand : ICommand<AcceptInvitationResult>
{
    /// <summary>
    /// Defaults to an empty string and is matched exactly against the stored invitation tokens.
    /// </summary>
    public string Token { get; set; } = string.Empty;
    public Guid UserId { get; set; }
}

/// <summary>
/// Failure results set only IsSuccess, ErrorMessage and Status; the organization fields are filled
/// only on the two success paths.
/// </summary>
public class AcceptInvitationResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? OrganizationId { get; set; }
    public string? OrganizationName { get; set; }
    /// <summary>
    /// Holds the invitation's PlanRole, not its RBAC Role.
    /// </summary>
    public string? Role { get; set; }
    /// <summary>
    /// Outcome status for UI handling (Success, AlreadyMember, Expired, etc.)
    /// </summary>
    public InvitationStatus Status { get; set; }
}

public class AcceptInvitationCommandHandler : ICommandHandler<AcceptInvitationCommand, AcceptInvitationResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<AcceptInvitationCommandHandler> _logger;

    public AcceptInvitationCommandHandler(
        IApplicationDbContext context,
        ILogger<AcceptInvitationCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<AcceptInvitationResult> HandleAsync(AcceptInvitationCommand command, CancellationToken cancellationToken)
    {
        // Wraps the whole flow so that a failed query or save returns an Error result instead of
        // throwing to the caller.
        try
        {
            // Find the invitation by token
            var invitation = await _context.OrganizationInvitations
                .Include(i => i.Organization)
                .FirstOrDefaultAsync(i => i.Token == command.Token, cancellationToken);

            if (invitation == null)
            {
                return new AcceptInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Invitation not found or invalid",
                    Status = InvitationStatus.NotFound
                };
            }

            // Check invitation status (order matters for UX)
            if (invitation.IsAccepted)
            {
                // These checks run before the expiry check, so an old invitation that was already
                // accepted reports AlreadyAccepted rather than Expired.
                return new AcceptInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "This invitation has already been accepted",
                    Status = InvitationStatus.AlreadyAccepted
                };
            }

            if (invitation.IsDeclined)
            {
                return new AcceptInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "This invitation has been declined",
                    Status = InvitationStatus.AlreadyDeclined
                };
            }

            if (invitation.IsRevoked)
            {
                return new AcceptInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "This invitation has been revoked",
                    Status = InvitationStatus.Revoked
                };
            }

            // The comparison is strict and against UTC, so ExpiresAt must be stored in UTC; an
            // invitation whose ExpiresAt equals the current instant still passes.
            if (invitation.ExpiresAt < DateTime.UtcNow)
            {
                return new AcceptInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "This invitation has expired",
                    Status = InvitationStatus.Expired
                };
            }

            // Check if user already has a home organization
            var hasHomeOrg = await _context.OrganizationMemberships
                .AnyAsync(m => m.UserId == command.UserId && m.IsHomeOrganization, cancellationToken);

            // If user doesn't have a home org, create one now (deferred from registration)
            if (!hasHomeOrg)
            {
                // FindAsync looks up by primary key. If the user is not found, home organization
                // creation is skipped silently and acceptance continues.
                var user = await _context.Users.FindAsync(new object[] { command.UserId }, cancellationToken);
                if (user != null)
                {
                    // Name fallback: with DisplayName null, FirstName "Ana" and LastName null, the
                    // interpolation gives "Ana " and Trim makes it "Ana".
                    var homeOrg = Organization.CreateHomeOrganization(
                        command.UserId,
                        user.DisplayName ?? $"{user.FirstName} {user.LastName}".Trim(),
                        user.Email ?? string.Empty
                    );
                    homeOrg.CreatedBy = "InvitationAccept";
                    homeOrg.UpdatedBy = "InvitationAccept";
                    // The home organization is only added to the context here; it is written by
                    // the SaveChangesAsync on either the already-member path or the new-membership
                    // path.
                    _context.Organizations.Add(homeOrg);

                    // Links the home membership to the new organization through homeOrg.Id, which
                    // is read before anything is saved.
                    var homeOrgMembership = OrganizationMembership.CreateHomeOrganizationMembership(
                        command.UserId,
                        homeOrg.Id
                    );
                    homeOrgMembership.CreatedBy = "InvitationAccept";
                    homeOrgMembership.UpdatedBy = "InvitationAccept";
                    _context.OrganizationMemberships.Add(homeOrgMembership);

                    // Create Starter subscription
                    var starterPlan = await _context.SubscriptionPlans
                        .FirstOrDefaultAsync(p => p.Name == "Starter" && p.DeletedAt == null, cancellationToken);

                    // If no non-deleted plan is named exactly "Starter", the home organization
                    // gets no subscription and no error is raised.
                    if (starterPlan != null)
                    {
                        // Monthly billing, a date 30 days from now, and the plan type copied from
                        // the Starter plan.
                        var subscription = OrganizationSubscription.Create(
                            homeOrg.Id,
                            starterPlan.Id,
                            BillingInterval.Monthly,
                            DateTime.UtcNow.AddDays(30),
                            starterPlan.PlanType
                        );
                        _context.OrganizationSubscriptions.Add(subscription);
                    }

                    _logger.LogInformation("Created home organization {OrgName} for user {UserId} during invitation acceptance",
                        homeOrg.Name, command.UserId);
                }
            }

            // Check if user is already a member of this organization
            var existingMembership = await _context.OrganizationMemberships
                .FirstOrDefaultAsync(m => m.OrganizationId == invitation.OrganizationId
                    && m.UserId == command.UserId, cancellationToken);

            // The invitation is still marked accepted so the token cannot be reused. The existing
            // membership's roles are left unchanged. IsSuccess is true even though ErrorMessage is
            // set, so callers should branch on Status.
            if (existingMembership != null)
            {
                // User is already a member - mark invitation as accepted but don't create duplicate
                invitation.Accept();
                await _context.SaveChangesAsync(cancellationToken);

                return new AcceptInvitationResult
                {
                    IsSuccess = true,
                    OrganizationId = invitation.OrganizationId,
                    OrganizationName = invitation.Organization?.Name,
                    Role = invitation.PlanRole,
                    Status = InvitationStatus.AlreadyMember,
                    ErrorMessage = "You are already a member of this organization"
                };
            }

            // Create organization membership with RBAC role and plan role from invitation
            var membership = OrganizationMembership.Create(
                userId: command.UserId,
                organizationId: invitation.OrganizationId,
                role: invitation.Role,
                isHomeOrganization: false,
                invitedById: invitation.InvitedBy
            );

            // Set the plan role from the invitation
            membership.UpdatePlanRole(invitation.PlanRole);

            // The RBAC role comes from invitation.Role and the plan role from invitation.PlanRole.
            // The membership is not home and records the inviter.
            _context.OrganizationMemberships.Add(membership);

            // Mark invitation as accepted
            invitation.Accept();

            // This one save writes the new membership, the acceptance and any home organization,
            // membership and subscription added above.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User {UserId} accepted invitation to organization {OrganizationId} ({OrganizationName}) with role {Role}",
                command.UserId,
                invitation.OrganizationId,
                invitation.Organization?.Name,
                invitation.PlanRole);

            return new AcceptInvitationResult
            {
                IsSuccess = true,
                OrganizationId = invitation.OrganizationId,
                OrganizationName = invitation.Organization?.Name,
                Role = invitation.PlanRole,
                Status = InvitationStatus.Success
            };
        }
        catch (Exception ex)
        {
            // Any failure in lookup, creation or saving ends here. It is logged with the token and
            // reported as Status Error.
            _logger.LogError(ex, "Error accepting invitation with token {Token}", command.Token);
            
            return new AcceptInvitationResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while accepting the invitation",
                Status = InvitationStatus.Error
            };
        }
    }
}
