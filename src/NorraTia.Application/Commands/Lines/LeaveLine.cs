/*
 * Marks a user's membership in a Line as left. It finds the non-deleted Line and the user's
 * non-deleted membership, whatever its status, and refuses if the user is the owner. It then calls
 * Leave and decrements the member count only if the membership was Active beforehand. Both changes
 * are saved together, and exceptions are logged and turned into a generic failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Lines;

/// <summary>
/// Command to leave a Line
/// </summary>
public class LeaveLineCommand : ICommand<LeaveLineResult>
{
    public Guid LineId { get; set; }
    public Guid UserId { get; set; }
}

/// <summary>
/// Result for LeaveLineCommand
/// </summary>
public class LeaveLineResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for LeaveLineCommand
/// </summary>
public class LeaveLineCommandHandler : ICommandHandler<LeaveLineCommand, LeaveLineResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<LeaveLineCommandHandler> _logger;

    public LeaveLineCommandHandler(
        IApplicationDbContext context,
        ILogger<LeaveLineCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<LeaveLineResult> HandleAsync(
        LeaveLineCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Check if Line exists
            var line = await _context.Lines
                .Where(l => l.DeletedAt == null)
                .FirstOrDefaultAsync(l => l.Id == command.LineId, cancellationToken);

            if (line == null)
            {
                return new LeaveLineResult
                {
                    Success = false,
                    ErrorMessage = "Line not found"
                };
            }

            // Check membership
            var membership = await _context.LineMemberships
                .Where(lm => lm.DeletedAt == null)
                .FirstOrDefaultAsync(lm => lm.LineId == command.LineId && lm.UserId == command.UserId, cancellationToken);

            // The query does not filter by status, so Pending or already Left memberships are
            // found here and go on to Leave.
            if (membership == null)
            {
                return new LeaveLineResult
                {
                    Success = false,
                    ErrorMessage = "You are not a member of this Line"
                };
            }

            // Prevent Owner from leaving
            if (membership.Role == "Owner")
            {
                // Owners are refused before any change, so the Owner membership and count stay
                // untouched.
                return new LeaveLineResult
                {
                    Success = false,
                    ErrorMessage = "Line owners cannot leave their own Line. Please transfer ownership or delete the Line."
                };
            }

            // Must be read before Leave changes the status. A Pending member was never counted on
            // joining, so leaving must not decrement; for example a Pending leaver leaves the
            // count at 10.
            var wasActive = membership.Status == "Active";

            // Leave the Line
            membership.Leave();

            // Decrement member count if they were active
            if (wasActive)
            {
                line.DecrementMemberCount();
            }

            // The membership change and any count change are committed in one save.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User left Line. LineId: {LineId}, UserId: {UserId}",
                command.LineId, command.UserId);

            return new LeaveLineResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error leaving Line. LineId: {LineId}, UserId: {UserId}",
                command.LineId, command.UserId);

            return new LeaveLineResult
            {
                Success = false,
                ErrorMessage = "An error occurred while leaving the Line. Please try again."
            };
        }
    }
}
