/*
 * Unfollows a user. HandleAsync finds the live connection from follower to followed within the
 * organization and soft-deletes it. When that connection was mutual, it clears IsMutual on the
 * reverse connection in the same save. It then lowers the follower's TotalConnections in a second
 * save, and returns every outcome, including exceptions, as a RemoveConnectionResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;

namespace NorraTia.Application.Commands.Social;

public class RemoveConnectionCommand
{
    public Guid FollowerUserId { get; set; }
    public Guid FollowedUserId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class RemoveConnectionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class RemoveConnectionCommandHandler
{
    private readonly IApplicationDbContext _context;

    public RemoveConnectionCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<RemoveConnectionResult> HandleAsync(
        RemoveConnectionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Find connection
            var connection = await _context.Connections
                .FirstOrDefaultAsync(c => c.FollowerUserId == command.FollowerUserId &&
                                         c.FollowedUserId == command.FollowedUserId &&
                                         c.OrganizationId == command.OrganizationId &&
                                         c.DeletedAt == null,
                    cancellationToken);

            // A missing or already soft-deleted connection yields "Connection not found", so
            // repeating the call fails instead of decrementing again.
            if (connection == null)
            {
                return new RemoveConnectionResult
                {
                    Success = false,
                    ErrorMessage = "Connection not found"
                };
            }

            // Soft delete connection
            connection.DeletedAt = DateTime.UtcNow;
            // The follower is recorded as the deleter, as a Guid string.
            connection.DeletedBy = command.FollowerUserId.ToString();

            // If it was a mutual connection, update the reverse connection
            if (connection.IsMutual)
            {
                // Example: removing A→B while it is mutual soft-deletes A→B and leaves B→A active,
                // but no longer marked mutual.
                var reverseConnection = await _context.Connections
                    .FirstOrDefaultAsync(c => c.FollowerUserId == command.FollowedUserId &&
                                             c.FollowedUserId == command.FollowerUserId &&
                                             c.DeletedAt == null,
                        cancellationToken);

                // If the reverse row is gone, the removal still completes without an error.
                if (reverseConnection != null)
                {
                    reverseConnection.IsMutual = false;
                }
            }

            await _context.SaveChangesAsync(cancellationToken);

            var operatorProgress = await _context.TelegraphOperatorProgress
                .FirstOrDefaultAsync(p => p.UserId == command.FollowerUserId, cancellationToken);

            // The > 0 guard keeps the counter from going negative. Only the follower's counter
            // changes here; the followed user's counter is left as it is.
            if (operatorProgress != null && operatorProgress.TotalConnections > 0)
            {
                operatorProgress.TotalConnections--;
                await _context.SaveChangesAsync(cancellationToken);
            }

            return new RemoveConnectionResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            return new RemoveConnectionResult
            {
                Success = false,
                ErrorMessage = $"Failed to remove connection: {ex.Message}"
            };
        }
    }
}
