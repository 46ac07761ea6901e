/*
 * Changes the generic role of a user's membership in the current tenant. The validator requires a
 * non-empty user id and a defined enum value. The handler finds the membership by user and tenant,
 * refuses to demote the organization's last owner, then updates the role and saves. Errors,
 * including a missing tenant context, come back as a failed result rather than as an exception.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Organizations;

public class UpdateMemberRoleCommand : ICommand<UpdateMemberRoleResult>
{
    public Guid UserId { get; set; }
    /// <summary>
    /// Setting either property sets the same value, and it is a user id, not a membership id.
    /// </summary>
    public Guid MemberId { get => UserId; set => UserId = value; } // Alias for compatibility
    public OrganizationRole NewRole { get; set; }
}

public class UpdateMemberRoleResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateMemberRoleCommandValidator : AbstractValidator<UpdateMemberRoleCommand>
{
    public UpdateMemberRoleCommandValidator()
    {
        RuleFor(x => x.UserId).NotEmpty().WithMessage("User ID is required");
        RuleFor(x => x.NewRole).IsInEnum().WithMessage("Valid role is required");
    }
}

public class UpdateMemberRoleCommandHandler : ICommandHandler<UpdateMemberRoleCommand, UpdateMemberRoleResult>
{
    private readonly IApplicationDbContext _context;

    public UpdateMemberRoleCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<UpdateMemberRoleResult> HandleAsync(UpdateMemberRoleCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var organizationId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context");

            // Find the membership
            var membership = await _context.OrganizationMemberships
                .FirstOrDefaultAsync(om => om.OrganizationId == organizationId && om.UserId == command.UserId, cancellationToken);

            if (membership == null)
            {
                return new UpdateMemberRoleResult { IsSuccess = false, ErrorMessage = "Member not found in organization" };
            }

            // Check if trying to remove the last owner
            if (membership.Role == OrganizationRole.Owner && command.NewRole != OrganizationRole.Owner)
            {
                // The count runs only when an owner is moved off Owner. It includes this member,
                // so a count of 1 means they are the only owner. For example, with two owners the
                // count is 2, so the demotion goes ahead and leaves one owner.
                var ownerCount = await _context.OrganizationMemberships
                    .CountAsync(om => om.OrganizationId == organizationId && om.Role == OrganizationRole.Owner, cancellationToken);

                if (ownerCount <= 1)
                {
                    return new UpdateMemberRoleResult { IsSuccess = false, ErrorMessage = "Cannot remove the last owner from the organization" };
                }
            }

            membership.UpdateRole(command.NewRole);
            await _context.SaveChangesAsync(cancellationToken);

            return new UpdateMemberRoleResult { IsSuccess = true };
        }
        catch (Exception ex)
        {
            return new UpdateMemberRoleResult { IsSuccess = false, ErrorMessage = "Failed to update member role: " + ex.Message };
        }
    }
}
