/*
 * Marks a conversation's incoming private wires as read for one user. The handler queries wires
 * sent by the other user to the current user that are unread and have no DeletedAt. It calls
 * MarkAsRead on each and saves once, then reports how many were marked. It returns early with zero
 * when none qualify, and turns any exception into a failure result carrying the exception message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PrivateWire;

/// <summary>
/// Handles marking private wires in a conversation as read
/// </summary>
public class MarkPrivateWiresAsReadCommandHandler : ICommandHandler<MarkPrivateWiresAsReadCommand, MarkPrivateWiresAsReadResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<MarkPrivateWiresAsReadCommandHandler> _logger;

    public MarkPrivateWiresAsReadCommandHandler(
        IApplicationDbContext context,
        ILogger<MarkPrivateWiresAsReadCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<MarkPrivateWiresAsReadResult> HandleAsync(MarkPrivateWiresAsReadCommand command, CancellationToken cancellationToken = default)
    {
        // Direction matters: only wires the current user received from the other user are touched,
        // and wires the current user sent keep their read state.
        try
        {
            // Find all unread wires from the other user to the current user
            var unreadWires = await _context.PrivateWires
                .Where(w => w.FromUserId == command.OtherUserId && 
                           w.ToUserId == command.CurrentUserId && 
                           !w.IsRead &&
                           w.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // Returning here skips SaveChanges when nothing matched, and the success result
            // reports zero.
            if (!unreadWires.Any())
            {
                return new MarkPrivateWiresAsReadResult
                {
                    Success = true,
                    MarkedCount = 0
                };
            }

            // Mark each wire as read
            foreach (var wire in unreadWires)
            {
                wire.MarkAsRead();
            }

            // A single save persists every change made in the loop above, so the whole batch is
            // written in one call.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Marked {Count} private wires as read from {OtherUserId} to {CurrentUserId}",
                unreadWires.Count,
                command.OtherUserId,
                command.CurrentUserId);

            return new MarkPrivateWiresAsReadResult
            {
                Success = true,
                MarkedCount = unreadWires.Count
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to mark private wires as read from {OtherUserId} to {CurrentUserId}",
                command.OtherUserId,
                command.CurrentUserId);

            return new MarkPrivateWiresAsReadResult
            {
                Success = false,
                ErrorMessage = $"Failed to mark wires as read: {ex.Message}"
            };
        }
    }
}
