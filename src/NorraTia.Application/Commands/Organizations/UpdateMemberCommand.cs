/*
 * Updates an existing membership in the current tenant, and the fields it touches depend on the
 * organization's type. Most command fields are nullable, and null or empty means "leave
 * unchanged". The validator checks the three status strings against their allowed values only when
 * they are present. The handler finds the membership within the tenant and applies a role change
 * first, validated and mapped through the plan-role service. It then applies notes, then the
 * type-specific helper chosen by organization type name, then access expiry, and saves once. Any
 * exception is logged and turned into a failed result instead of propagating.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Organizations;

/// <summary>
/// Command to update a member's details including vertical-specific fields
/// </summary>
public class UpdateMemberCommand : ICommand<UpdateMemberResult>
{
    /// <summary>
    /// This is the id of the membership row itself, not of the user; the handler looks it up
    /// together with the tenant id.
    /// </summary>
    public Guid MembershipId { get; set; }

    // Core membership properties (all verticals)
    public string? PlanRole { get; set; }
    public string? Notes { get; set; }

    // Family-specific
    public bool? ParentalControlsEnabled { get; set; }
    public bool? CanViewFinancials { get; set; }
    public bool? CanDeleteItems { get; set; }

    // Club-specific
    public string? OfficerTitle { get; set; }
    /// <summary>
    /// A separate flag is needed because a null OfficerTitle already means "no change". When the
    /// flag is true it takes precedence over any OfficerTitle sent.
    /// </summary>
    public bool RemoveOfficerTitle { get; set; }
    public string? DuesStatus { get; set; }
    /// <summary>
    /// Read only together with DuesStatus, so a date sent without a status is ignored.
    /// </summary>
    public DateTime? DuesPaidThrough { get; set; }
    public string? MembershipTier { get; set; }

    // Museum-specific - Staff
    public string? EmployeeId { get; set; }
    public Guid? DepartmentId { get; set; }
    public Guid? SupervisorId { get; set; }

    // Museum-specific - Volunteer
    public bool? IsVolunteer { get; set; }
    public string? VolunteerStatus { get; set; }
    public string? BackgroundCheckStatus { get; set; }

    // Access control
    public DateTime? AccessExpiresAt { get; set; }
}

public class UpdateMemberResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid MembershipId { get; set; }
}

public class UpdateMemberCommandValidator : AbstractValidator<UpdateMemberCommand>
{
    public UpdateMemberCommandValidator()
    {
        RuleFor(x => x.MembershipId)
            .NotEmpty().WithMessage("Membership ID is required");

        // Null is allowed because the handler treats a missing status as "no change"; any other
        // value must pass the domain list's IsValid check.
        RuleFor(x => x.DuesStatus)
            .Must(status => status == null || DuesStatus.IsValid(status))
            .WithMessage("Invalid dues status");

        RuleFor(x => x.VolunteerStatus)
            .Must(status => status == null || VolunteerStatus.IsValid(status))
            .WithMessage("Invalid volunteer status");

        RuleFor(x => x.BackgroundCheckStatus)
            .Must(status => status == null || BackgroundCheckStatus.IsValid(status))
            .WithMessage("Invalid background check status");
    }
}

public class UpdateMemberCommandHandler : ICommandHandler<UpdateMemberCommand, UpdateMemberResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IPlanRoleService _planRoleService;
    private readonly ILogger<UpdateMemberCommandHandler> _logger;

    public UpdateMemberCommandHandler(
        IApplicationDbContext context,
        IPlanRoleService planRoleService,
        ILogger<UpdateMemberCommandHandler> logger)
    {
        _context = context;
        _planRoleService = planRoleService;
        _logger = logger;
    }

    public async Task<UpdateMemberResult> HandleAsync(UpdateMemberCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // The membership is looked up within the ambient tenant, not one supplied by the
            // caller. Without a tenant, this throw is caught below and returned as a failed
            // result.
            var organizationId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context");

            // Find the membership
            var membership = await _context.OrganizationMemberships
                .Include(m => m.Organization)
                .FirstOrDefaultAsync(m => m.Id == command.MembershipId && m.OrganizationId == organizationId, cancellationToken);

            if (membership == null)
            {
                return new UpdateMemberResult { IsSuccess = false, ErrorMessage = "Member not found" };
            }

            // Organization was included in the query so its Type can be read here; the type name
            // drives both the role validation and the switch below.
            var orgType = membership.Organization.Type.ToString();

            // Update vertical-specific role if specified
            if (!string.IsNullOrEmpty(command.PlanRole))
            {
                if (!_planRoleService.IsValidRole(orgType, command.PlanRole))
                {
                    return new UpdateMemberResult
                    {
                        IsSuccess = false,
                        ErrorMessage = $"Invalid role '{command.PlanRole}' for {orgType} organization"
                    };
                }

                // The plan role and the generic role are changed together so they stay consistent;
                // a null or empty PlanRole skips both.
                membership.UpdatePlanRole(command.PlanRole);

                // Also update the generic role (map it)
                var genericRole = _planRoleService.MapToGenericRole(orgType, command.PlanRole);
                membership.UpdateRole(genericRole);
            }

            // Update notes
            if (command.Notes != null)
            {
                // Unlike most fields, an empty string is applied here, so Notes can be cleared;
                // only null leaves them alone.
                membership.UpdateNotes(command.Notes);
            }

            // Apply vertical-specific updates based on organization type
            switch (orgType.ToLower())
            {
                // Names are compared in lower case against the enum's name. Any other organization
                // type matches no case, so only the shared fields before and after the switch are
                // applied.
                case "family":
                    ApplyFamilyUpdates(membership, command);
                    break;

                case "club":
                    ApplyClubUpdates(membership, command);
                    break;

                case "museum":
                    ApplyMuseumUpdates(membership, command);
                    break;
            }

            // Access control
            if (command.AccessExpiresAt.HasValue)
            {
                // Expiry can be set but not cleared through this command, because a null value is
                // skipped.
                membership.SetAccessExpiration(command.AccessExpiresAt);
            }

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Updated member {MembershipId} in organization {OrganizationId}",
                command.MembershipId, organizationId);

            return new UpdateMemberResult
            {
                IsSuccess = true,
                MembershipId = command.MembershipId
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating member {MembershipId}", command.MembershipId);
            // The exception's message is handed back to the caller inside the result text.
            return new UpdateMemberResult { IsSuccess = false, ErrorMessage = "Failed to update member: " + ex.Message };
        }
    }

    private static void ApplyFamilyUpdates(OrganizationMembership membership, UpdateMemberCommand command)
    {
        // Apply family-specific settings
        if (command.ParentalControlsEnabled.HasValue || command.CanViewFinancials.HasValue || command.CanDeleteItems.HasValue)
        {
            // Any one flag triggers the configure call, and unspecified flags are filled from the
            // member's current values. For example, sending only CanDeleteItems = false keeps the
            // other two settings as they are.
            membership.ConfigureFamilyMember(
                parentalControlsEnabled: command.ParentalControlsEnabled ?? membership.ParentalControlsEnabled,
                canViewFinancials: command.CanViewFinancials ?? membership.CanViewFinancials,
                canDeleteItems: command.CanDeleteItems ?? membership.CanDeleteItems);
        }
    }

    private static void ApplyClubUpdates(OrganizationMembership membership, UpdateMemberCommand command)
    {
        // Officer title
        if (command.RemoveOfficerTitle)
        {
            // With this flag set, any OfficerTitle in the same command is ignored.
            membership.RemoveOfficerPosition();
        }
        else if (!string.IsNullOrEmpty(command.OfficerTitle))
        {
            membership.AssignOfficerPosition(command.OfficerTitle);
        }

        // Dues status
        if (!string.IsNullOrEmpty(command.DuesStatus))
        {
            membership.UpdateDuesStatus(command.DuesStatus, command.DuesPaidThrough);
        }

        // Membership tier
        if (!string.IsNullOrEmpty(command.MembershipTier))
        {
            membership.SetMembershipTier(command.MembershipTier);
        }
    }

    private static void ApplyMuseumUpdates(OrganizationMembership membership, UpdateMemberCommand command)
    {
        // Staff fields
        if (command.EmployeeId != null || command.SupervisorId.HasValue || command.DepartmentId.HasValue)
        {
            // HireDate is always passed through from the membership because the command has no
            // field for it. The other staff fields fall back to their current values, so they can
            // be changed but never cleared to null.
            membership.ConfigureStaffMember(
                employeeId: command.EmployeeId ?? membership.EmployeeId,
                hireDate: membership.HireDate,
                supervisorId: command.SupervisorId ?? membership.SupervisorId,
                departmentId: command.DepartmentId ?? membership.DepartmentId);
        }

        // Volunteer fields
        if (command.IsVolunteer == true && membership.IsVolunteer != true)
        {
            // Registration happens only on the change from not-volunteer to volunteer. Sending
            // IsVolunteer = false never unregisters anyone. The pending status set here can be
            // changed by a VolunteerStatus in the same command, because that step runs next.
            membership.RegisterAsVolunteer("Pending");
        }

        if (!string.IsNullOrEmpty(command.VolunteerStatus))
        {
            membership.UpdateVolunteerStatus(command.VolunteerStatus);
        }

        if (!string.IsNullOrEmpty(command.BackgroundCheckStatus))
        {
            membership.UpdateBackgroundCheck(command.BackgroundCheckStatus);
        }
    }
}
