/*
 * Records a one-way follow from one user to another after checking that the two ids differ and
 * that both users exist. If an active row for the same pair is already there, that row is returned
 * and nothing new is added. Otherwise the handler links any user profiles it finds and marks both
 * rows mutual when an active reverse follow exists. It saves, then raises the follower's
 * connection counter in a second save. Every outcome, including a thrown exception, comes back as
 * a CreateConnectionResult.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Social;

/// <summary>
/// Input for the handler: the follower, the followed user and the organization stored on the new
/// connection row.
/// </summary>
public class CreateConnectionCommand
{
    public Guid FollowerUserId { get; set; }
    public Guid FollowedUserId { get; set; }
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Success is true both for a newly created row and for an active row that already existed.
/// ConnectionId and IsMutual are filled only on success, and ErrorMessage only on failure.
/// </summary>
public class CreateConnectionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid? ConnectionId { get; set; }
    public bool IsMutual { get; set; }
}

public class CreateConnectionCommandHandler
{
    /// <summary>
    /// The single context used for every query and both saves in HandleAsync.
    /// </summary>
    private readonly IApplicationDbContext _context;

    public CreateConnectionCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<CreateConnectionResult> HandleAsync(CreateConnectionCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Check if users are trying to connect with themselves
            if (command.FollowerUserId == command.FollowedUserId)
            {
                return new CreateConnectionResult
                {
                    Success = false,
                    ErrorMessage = "Cannot connect with yourself"
                };
            }

            // Check if both users exist
            var followerExists = await _context.Users
                .AnyAsync(u => u.Id == command.FollowerUserId, cancellationToken);
            var followedExists = await _context.Users
                .AnyAsync(u => u.Id == command.FollowedUserId, cancellationToken);

            // A missing follower and a missing followed user give the same message, so the caller
            // cannot tell which one was absent.
            if (!followerExists || !followedExists)
            {
                return new CreateConnectionResult
                {
                    Success = false,
                    ErrorMessage = "One or both users not found"
                };
            }

            // Check if connection already exists
            var existingConnection = await _context.Connections
                .FirstOrDefaultAsync(c =>
                    c.FollowerUserId == command.FollowerUserId &&
                    c.FollowedUserId == command.FollowedUserId &&
                    c.DeletedAt == null,
                    cancellationToken);

            // Rows with DeletedAt set are ignored, so following again after an unfollow creates a
            // fresh row. An active match returns success with its stored mutual flag and writes
            // nothing.
            if (existingConnection != null)
            {
                return new CreateConnectionResult
                {
                    Success = true,
                    ConnectionId = existingConnection.Id,
                    IsMutual = existingConnection.IsMutual
                };
            }

            // Get user profiles (optional - may not exist yet)
            var followerProfile = await _context.UserProfiles
                .FirstOrDefaultAsync(p => p.UserId == command.FollowerUserId, cancellationToken);
            var followedProfile = await _context.UserProfiles
                .FirstOrDefaultAsync(p => p.UserId == command.FollowedUserId, cancellationToken);

            // Create connection
            var connection = Connection.Create(
                command.FollowerUserId,
                command.FollowedUserId,
                command.OrganizationId,
                followerProfile?.Id,
                followedProfile?.Id
            );

            // Check if mutual connection (reverse connection exists)
            var reverseConnection = await _context.Connections
                .FirstOrDefaultAsync(c =>
                    c.FollowerUserId == command.FollowedUserId &&
                    c.FollowedUserId == command.FollowerUserId &&
                    c.DeletedAt == null,
                    cancellationToken);

            // The reverse row is tracked by the context, so the save below writes both flags
            // together. For example, if A already follows B and B now follows A, the new B→A row
            // and the existing A→B row both become mutual.
            if (reverseConnection != null)
            {
                connection.IsMutual = true;
                reverseConnection.IsMutual = true;
            }

            await _context.Connections.AddAsync(connection, cancellationToken);

            // Save changes first to ensure connection is created before updating progress
            await _context.SaveChangesAsync(cancellationToken);

            // Update follower's telegraph operator progress
            var progress = await _context.TelegraphOperatorProgress
                .FirstOrDefaultAsync(p => p.UserId == command.FollowerUserId, cancellationToken);
            // If the follower has no progress row, the counter is skipped. The connection is
            // already saved by now, so an exception here still leaves it stored even though the
            // catch reports failure.
            if (progress != null)
            {
                progress.TotalConnections++;
                await _context.SaveChangesAsync(cancellationToken);
            }

            return new CreateConnectionResult
            {
                Success = true,
                ConnectionId = connection.Id,
                IsMutual = connection.IsMutual
            };
        }
        catch (Exception ex)
        {
            // Turns any exception, including cancellation, into a failed result carrying the
            // exception message.
            return new CreateConnectionResult
            {
                Success = false,
                ErrorMessage = $"Failed to create connection: {ex.Message}"
            };
        }
    }
}
