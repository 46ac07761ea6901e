/*
 * Invites an email address into an organization and records a pending invitation tied to a
 * plan-specific role. The handler resolves the organization from the command or the current
 * tenant. It then asks subscription enforcement whether another member fits the plan, rejects
 * addresses that already belong to a member, and reconciles the plan role with the generic role.
 * It saves the invitation with type-specific metadata before sending an email whose failure is
 * only logged. Failures, including thrown exceptions, come back as an InviteMemberResult.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Application.Common.Models;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using OrganizationInvitation = NorraTia.Domain.Entities.OrganizationInvitation;

namespace NorraTia.Application.Commands.Organizations;

/// <summary>
/// Command to invite a user to an organization with plan-aware role validation
/// </summary>
public class InviteMemberCommand : ICommand<InviteMemberResult>
{
    /// <summary>
    /// When null, the handler falls back to the context's current tenant. If both are null, the
    /// invite fails with "No organization context".
    /// </summary>
    public Guid? OrganizationId { get; set; }
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// When a valid PlanRole is supplied, the handler overwrites this with the generic role that
    /// PlanRole maps to.
    /// </summary>
    public OrganizationRole Role { get; set; } = OrganizationRole.Member;

    /// <summary>
    /// Optional plan-specific role (e.g., 'Parent', 'Child', 'ClubMember', 'ExhibitionManager').
    /// If not specified, will be mapped from the generic OrganizationRole.
    /// </summary>
    public string? PlanRole { get; set; }

    /// <summary>
    /// An optional note for the invitee. It is passed to the invitation and, when not blank,
    /// HTML-encoded into the email body.
    /// </summary>
    public string? Message { get; set; }

    // Family-specific options
    public bool ParentalControlsEnabled { get; set; } = false;

    // Club-specific options
    public string? MembershipTier { get; set; }
    /// <summary>
    /// The validator checks this against DuesStatus.IsValid for every organization type, but only
    /// club invitations copy it into metadata.
    /// </summary>
    public string? DuesStatus { get; set; }

    // Museum-specific options
    public Guid? DepartmentId { get; set; }
    /// <summary>
    /// For museums, metadata marks the invitee as a volunteer if this flag is set or if the plan
    /// role is a volunteer role.
    /// </summary>
    public bool IsVolunteer { get; set; } = false;
    /// <summary>
    /// When set, the validator requires it to be later than DateTime.UtcNow. Only museum
    /// invitations record it in metadata.
    /// </summary>
    public DateTime? AccessExpiresAt { get; set; }
}

/// <summary>
/// Result of inviting a member
/// </summary>
public class InviteMemberResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Set only on success, from the saved invitation's id.
    /// </summary>
    public Guid? InvitationId { get; set; }

    /// <summary>
    /// Indicates if the failure was due to quota limits
    /// </summary>
    public bool QuotaExceeded { get; set; }

    /// <summary>
    /// Suggested plan tier for upgrade if quota exceeded
    /// </summary>
    public string? SuggestedUpgradeTier { get; set; }
}

/// <summary>
/// Validator for InviteMemberCommand
/// </summary>
public class InviteMemberCommandValidator : AbstractValidator<InviteMemberCommand>
{
    public InviteMemberCommandValidator()
    {
        // The email is not normalized; the handler's duplicate-member check compares the value
        // exactly as given.
        RuleFor(x => x.Email)
            .NotEmpty()
            .EmailAddress()
            .WithMessage("Valid email address is required");

        RuleFor(x => x.Role)
            .IsInEnum()
            .WithMessage("Valid role is required");

        // Null means no tier and passes. Any other string must satisfy MembershipTier.IsValid,
        // whatever the organization type.
        RuleFor(x => x.MembershipTier)
            .Must(tier => tier == null || MembershipTier.IsValid(tier))
            .WithMessage("Invalid membership tier");

        RuleFor(x => x.DuesStatus)
            .Must(status => status == null || DuesStatus.IsValid(status))
            .WithMessage("Invalid dues status");

        // DateTime comparison ignores Kind, so a local or unspecified time is compared against the
        // UTC clock as if it were UTC.
        RuleFor(x => x.AccessExpiresAt)
            .Must(date => date == null || date > DateTime.UtcNow)
            .WithMessage("Access expiration date must be in the future");
    }
}

/// <summary>
/// Handler for inviting a member to an organization with plan-aware role validation
/// </summary>
public class InviteMemberCommandHandler : ICommandHandler<InviteMemberCommand, InviteMemberResult>
{
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Consulted before any membership or role work, so a quota denial returns without touching
    /// roles or invitations.
    /// </summary>
    private readonly ISubscriptionEnforcementService _subscriptionEnforcement;
    private readonly IEmailService _emailService;
    private readonly IPlanRoleService _planRoleService;
    /// <summary>
    /// Supplies the base URL that is combined with the invitation token to form the acceptance
    /// link.
    /// </summary>
    private readonly IAppLinkBuilder _appLinkBuilder;
    private readonly ILogger<InviteMemberCommandHandler> _logger;

    public InviteMemberCommandHandler(
        IApplicationDbContext context,
        ISubscriptionEnforcementService subscriptionEnforcement,
        IEmailService emailService,
        IPlanRoleService planRoleService,
        IAppLinkBuilder appLinkBuilder,
        ILogger<InviteMemberCommandHandler> logger)
    {
        _context = context;
        _subscriptionEnforcement = subscriptionEnforcement;
        _emailService = emailService;
        _planRoleService = planRoleService;
        _appLinkBuilder = appLinkBuilder;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in a fixed order: organization, quota, existing membership, role. Each check can
    /// return early. Only after all of them pass is the invitation saved and the email attempted.
    /// </summary>
    public async Task<InviteMemberResult> HandleAsync(InviteMemberCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // An explicit OrganizationId takes precedence over the current tenant id. A missing
            // context or unknown organization throws, and the outer catch turns it into a failed
            // result.
            var organizationId = command.OrganizationId ?? _context.CurrentTenantId ??
                throw new InvalidOperationException("No organization context");

            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken)
                ?? throw new InvalidOperationException("Organization not found");

            // The enum name, for example "Family", is the key that the plan-role service, the
            // metadata builder and the log use.
            var organizationType = organization.Type.ToString();

            // Check subscription quota BEFORE other operations
            var quotaResult = await _subscriptionEnforcement.CanAddTeamMemberAsync(organizationId, cancellationToken);
            // A denial returns QuotaExceeded with the service's suggested upgrade tier. The
            // fallback message covers a null DenialReason.
            if (!quotaResult.IsAllowed)
            {
                _logger.LogWarning(
                    "Team member limit reached for organization {OrganizationId}: {DenialReason}",
                    organizationId,
                    quotaResult.DenialReason);

                return new InviteMemberResult
                {
                    IsSuccess = false,
                    ErrorMessage = quotaResult.DenialReason ?? "You have reached your plan's team member limit",
                    QuotaExceeded = true,
                    SuggestedUpgradeTier = quotaResult.SuggestedUpgradeTier
                };
            }

            // Check if user is already a member
            var existingMembership = await _context.OrganizationMemberships
                .Include(om => om.User)
                .FirstOrDefaultAsync(om => om.OrganizationId == organizationId && om.User.Email == command.Email, cancellationToken);

            // Only existing memberships block the invite; earlier pending invitations for the same
            // email do not stop a new one.
            if (existingMembership != null)
            {
                return new InviteMemberResult
                {
                    IsSuccess = false,
                    ErrorMessage = "User is already a member of this organization"
                };
            }

            // Map plan role - use provided PlanRole or map from generic Role
            var planRole = command.PlanRole;
            // Without a PlanRole, the generic Role is mapped to a plan role for this organization
            // type. With one, it is validated first and then drives the generic Role instead.
            if (string.IsNullOrEmpty(planRole))
            {
                planRole = _planRoleService.MapToPlanRole(organizationType, command.Role);
            }
            else
            {
                // Validate that the provided plan role is valid for this organization type
                if (!_planRoleService.IsValidRole(organizationType, planRole))
                {
                    // An unrecognized plan role fails without saving anything, and the role and
                    // type are echoed in the message.
                    return new InviteMemberResult
                    {
                        IsSuccess = false,
                        ErrorMessage = $"Invalid role '{planRole}' for {organizationType} organization"
                    };
                }

                // Also update the generic Role to match
                command.Role = _planRoleService.MapToGenericRole(organizationType, planRole);
            }

            // Build metadata based on organization type
            var metadata = BuildInvitationMetadata(command, organizationType, planRole);

            // Create invitation (expires after 7 days)
            var invitation = OrganizationInvitation.Create(
                organizationId,
                command.Email,
                command.Role,
                _context.CurrentUserId ?? throw new InvalidOperationException("No user context"),
                command.Message,
                7,
                planRole,
                metadata);

            // The invitation is saved before the email is sent, so a sending failure still leaves
            // a stored invitation and a successful result.
            _context.OrganizationInvitations.Add(invitation);
            await _context.SaveChangesAsync(cancellationToken);

            // Send invitation email
            try
            {
                // Email exceptions are caught and logged as warnings only; the caller still
                // receives IsSuccess and the InvitationId.
                await SendInvitationEmailAsync(invitation, organization, planRole, command.Message, cancellationToken);
            }
            catch (Exception emailEx)
            {
                _logger.LogWarning(
                    emailEx,
                    "Failed to send invitation email to {Email}",
                    command.Email);
            }

            _logger.LogInformation(
                "Invited member {Email} to organization {OrganizationId} ({OrgType}) with plan role {PlanRole}",
                command.Email,
                organizationId,
                organizationType,
                planRole);

            return new InviteMemberResult
            {
                IsSuccess = true,
                InvitationId = invitation.Id
            };
        }
        catch (Exception ex)
        {
            // Any exception, including missing organization or user context and database errors,
            // becomes a failed result whose message includes the exception text.
            _logger.LogError(ex, "Error inviting member");
            return new InviteMemberResult
            {
                IsSuccess = false,
                ErrorMessage = "Failed to invite member: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Every type gets planRole and organizationType. Family, club and museum, matched after
    /// ToLower, add their own keys; other types keep only the two base keys. For example, a club
    /// invite with a tier and no dues status gets planRole, organizationType and membershipTier.
    /// </summary>
    private static Dictionary<string, object> BuildInvitationMetadata(InviteMemberCommand command, string organizationType, string planRole)
    {
        var metadata = new Dictionary<string, object>
        {
            ["planRole"] = planRole,
            ["organizationType"] = organizationType
        };

        switch (organizationType.ToLower())
        {
            case "family":
                // Recorded for every family invitee, not only children.
                metadata["parentalControlsEnabled"] = command.ParentalControlsEnabled;
                // An exact, case-sensitive match on "Child", which adds canViewFinancials and
                // canDeleteItems as false.
                if (planRole == "Child")
                {
                    // Children have restricted defaults
                    metadata["canViewFinancials"] = false;
                    metadata["canDeleteItems"] = false;
                }
                break;

            case "club":
                // Empty or null club values are left out of the metadata rather than stored as
                // blanks.
                if (!string.IsNullOrEmpty(command.MembershipTier))
                    metadata["membershipTier"] = command.MembershipTier;
                if (!string.IsNullOrEmpty(command.DuesStatus))
                    metadata["duesStatus"] = command.DuesStatus;
                break;

            case "museum":
                if (command.DepartmentId.HasValue)
                    metadata["departmentId"] = command.DepartmentId.Value;
                // The flag is true if either the command sets it or the plan role counts as a
                // volunteer role; the role alone can make it true.
                metadata["isVolunteer"] = command.IsVolunteer || MuseumPlanRoles.IsVolunteerRole(planRole);
                if (command.AccessExpiresAt.HasValue)
                    metadata["accessExpiresAt"] = command.AccessExpiresAt.Value;
                break;
        }

        return metadata;
    }

    /// <summary>
    /// Builds the acceptance link from the base URL and invitation token, a subject chosen by
    /// organization type, and an HTML body, then sends one email. Any exception propagates to the
    /// caller's email try block.
    /// </summary>
    private async System.Threading.Tasks.Task SendInvitationEmailAsync(
        OrganizationInvitation invitation,
        Domain.Entities.Organization organization,
        string planRole,
        string? personalMessage,
        CancellationToken cancellationToken)
    {
        var acceptUrl = $"{_appLinkBuilder.GetBaseUrl()}/invitations/{invitation.Token}";

        // Get display-friendly role name
        var roleDisplayName = GetRoleDisplayName(organization.Type.ToString(), planRole);

        // Build subject based on organization type
        var subject = organization.Type switch
        {
            OrganizationType.Family => $"Join {organization.Name}'s Family on NorraTia",
            OrganizationType.Club => $"Welcome to {organization.Name}!",
            OrganizationType.Museum => $"Join {organization.Name} on NorraTia",
            _ => $"You're invited to join {organization.Name}"
        };

        // The organization name, role name and personal message are HTML-encoded. The acceptance
        // URL and the expiry date, formatted with the current culture, are inserted without
        // encoding.
        var htmlContent = $@"
            <h2>You've been invited to join {System.Net.WebUtility.HtmlEncode(organization.Name)}</h2>
            <p>You've been invited to join <strong>{System.Net.WebUtility.HtmlEncode(organization.Name)}</strong> on NorraTia as a <strong>{System.Net.WebUtility.HtmlEncode(roleDisplayName)}</strong>.</p>
            {(!string.IsNullOrWhiteSpace(personalMessage) ? $"<p><strong>Message:</strong> {System.Net.WebUtility.HtmlEncode(personalMessage)}</p>" : "")}
            <p><a href=""{acceptUrl}"" style=""background-color: #0ea5e9; color: white; padding: 12px 24px; text-decoration: none; border-radius: 8px; display: inline-block;"">Accept Invitation</a></p>
            <p style=""margin-top: 16px; font-size: 14px; color: #6b7280;"">Or copy and paste this link into your browser:</p>
            <p style=""font-size: 14px; word-break: break-all;""><a href=""{acceptUrl}"" style=""color: #0ea5e9;"">{acceptUrl}</a></p>
            <p>This invitation will expire on {invitation.ExpiresAt:MMMM dd, yyyy}.</p>
            <p style=""color: #6b7280; font-size: 14px;"">If you didn't expect this invitation, you can safely ignore this email.</p>
        ";

        // Sent to the address stored on the invitation, not directly to the command's email.
        await _emailService.SendEmailAsync(
            invitation.Email,
            subject,
            htmlContent,
            isHtml: true,
            cancellationToken);
    }

    /// <summary>
    /// Matches planRole against the type's roles, ignoring case. If nothing matches, or the match
    /// has no DisplayName, the raw plan role string is shown instead.
    /// </summary>
    private string GetRoleDisplayName(string organizationType, string planRole)
    {
        var roles = _planRoleService.GetRolesForOrganizationType(organizationType);
        var role = roles.FirstOrDefault(r => r.Value.Equals(planRole, StringComparison.OrdinalIgnoreCase));
        return role?.DisplayName ?? planRole;
    }
}
