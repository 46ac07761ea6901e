/*
 * Revokes an outstanding admin invitation. The handler loads the invitation by id and refuses when
 * it is missing, already accepted or already revoked, checked in that order. Otherwise it calls
 * Revoke with the revoking user's id, saves and logs the email and revoker. Exceptions are logged
 * and returned as a generic failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Admin;

public class RevokeAdminInvitationCommandHandler : ICommandHandler<RevokeAdminInvitationCommand, RevokeAdminInvitationResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RevokeAdminInvitationCommandHandler> _logger;

    public RevokeAdminInvitationCommandHandler(
        IApplicationDbContext context,
        ILogger<RevokeAdminInvitationCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<RevokeAdminInvitationResult> HandleAsync(
        RevokeAdminInvitationCommand command,
        CancellationToken cancellationToken)
    {
        try
        {
            var invitation = await _context.AdminInvitations
                .FirstOrDefaultAsync(i => i.Id == command.InvitationId, cancellationToken);

            if (invitation == null)
            {
                return new RevokeAdminInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Invitation not found"
                };
            }

            // Checked before IsRevoked, so an invitation flagged as both gets the accepted
            // message.
            if (invitation.IsAccepted)
            {
                return new RevokeAdminInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Cannot revoke an accepted invitation"
                };
            }

            if (invitation.IsRevoked)
            {
                return new RevokeAdminInvitationResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Invitation has already been revoked"
                };
            }

            // Expiry is not checked, so an expired invitation that was never accepted can still be
            // revoked.
            invitation.Revoke(command.RevokedBy);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Admin invitation for {Email} revoked by user {RevokedBy}",
                invitation.Email, command.RevokedBy);

            return new RevokeAdminInvitationResult { IsSuccess = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error revoking admin invitation {InvitationId}", command.InvitationId);
            return new RevokeAdminInvitationResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while revoking the invitation"
            };
        }
    }
}
