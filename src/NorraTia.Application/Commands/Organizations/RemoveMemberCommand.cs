/*
 * Removes a user's membership from the current tenant organization. The handler finds the
 * membership by user id within the tenant and refuses to remove the last owner or the caller.
 * Otherwise it deletes the membership and saves. Failures, including thrown exceptions, are
 * returned as a RemoveMemberResult with a message.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Organizations;

/// <summary>
/// Command to remove a member from an organization
/// </summary>
public class RemoveMemberCommand : ICommand<RemoveMemberResult>
{
    public Guid UserId { get; set; }
    /// <summary>
    /// An alias for UserId: both properties read and write the same single value.
    /// </summary>
    public Guid MemberId { get => UserId; set => UserId = value; }
}

/// <summary>
/// Result of removing a member
/// </summary>
public class RemoveMemberResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Validator for RemoveMemberCommand
/// </summary>
public class RemoveMemberCommandValidator : AbstractValidator<RemoveMemberCommand>
{
    public RemoveMemberCommandValidator()
    {
        // NotEmpty rejects Guid.Empty, the value UserId holds when no id is supplied.
        RuleFor(x => x.UserId)
            .NotEmpty()
            .WithMessage("User ID is required");
    }
}

/// <summary>
/// Handler for removing a member from an organization
/// </summary>
public class RemoveMemberCommandHandler : ICommandHandler<RemoveMemberCommand, RemoveMemberResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public RemoveMemberCommandHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<RemoveMemberResult> HandleAsync(RemoveMemberCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // There is no organization id on this command, so removal works only within the
            // current tenant.
            var organizationId = _context.CurrentTenantId ??
                throw new InvalidOperationException("No organization context");

            var membership = await _context.OrganizationMemberships
                .FirstOrDefaultAsync(om => om.OrganizationId == organizationId && om.UserId == command.UserId, cancellationToken);

            if (membership == null)
            {
                return new RemoveMemberResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Member not found in organization"
                };
            }

            // Prevent removing the last owner
            if (membership.Role == OrganizationRole.Owner)
            {
                // The count includes the member being removed, so a count of 1 means they are the
                // only owner. With two owners, either one can be removed.
                var ownerCount = await _context.OrganizationMemberships
                    .CountAsync(om => om.OrganizationId == organizationId && om.Role == OrganizationRole.Owner, cancellationToken);

                if (ownerCount <= 1)
                {
                    return new RemoveMemberResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Cannot remove the last owner from the organization"
                    };
                }
            }

            // Prevent removing self
            if (command.UserId == _currentUserService.UserId)
            {
                // This check runs after the owner check, so a sole owner trying to remove
                // themselves gets the last-owner message instead.
                return new RemoveMemberResult
                {
                    IsSuccess = false,
                    ErrorMessage = "You cannot remove yourself from the organization. Use the leave organization feature instead."
                };
            }

            // Only the membership entity is removed and saved; nothing else is changed here.
            _context.OrganizationMemberships.Remove(membership);
            await _context.SaveChangesAsync(cancellationToken);

            return new RemoveMemberResult { IsSuccess = true };
        }
        catch (Exception ex)
        {
            // The exception's message is passed back to the caller inside the error text.
            return new RemoveMemberResult
            {
                IsSuccess = false,
                ErrorMessage = "Failed to remove member: " + ex.Message
            };
        }
    }
}
