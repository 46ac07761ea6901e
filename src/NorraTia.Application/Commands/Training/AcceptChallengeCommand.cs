/*
 * Accepts a training challenge for the current user. Expected failures come back as a result with
 * Success false and a message rather than as exceptions. The handler loads a challenge that is not
 * soft-deleted and requires it to be Pending and not past ExpiresAt. It then either accepts it for
 * the named opponent or records the caller as opponent of an open challenge, and saves once. Only
 * the expiry failure path writes to the database.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

public class AcceptChallengeCommand : ICommand<AcceptChallengeResult>
{
    public Guid ChallengeId { get; set; }
}

public class AcceptChallengeResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class AcceptChallengeCommandHandler : ICommandHandler<AcceptChallengeCommand, AcceptChallengeResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public AcceptChallengeCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<AcceptChallengeResult> HandleAsync(
        AcceptChallengeCommand command,
        CancellationToken ct = default)
    {
        var userId = _currentUserService.UserId;
        // Guid.Empty from the current user service means no authenticated user, so no query is
        // run.
        if (userId == Guid.Empty)
            return new AcceptChallengeResult { Success = false, ErrorMessage = "User not authenticated." };

        // The DeletedAt == null filter makes a soft-deleted challenge report "not found", the same
        // as a missing id.
        var challenge = await _context.TrainingChallenges
            .FirstOrDefaultAsync(c => c.Id == command.ChallengeId && c.DeletedAt == null, ct);

        if (challenge == null)
            return new AcceptChallengeResult { Success = false, ErrorMessage = "Challenge not found." };

        // Verify the challenge is still pending and not expired
        if (challenge.Status != "Pending")
            return new AcceptChallengeResult { Success = false, ErrorMessage = "Challenge is no longer pending." };

        // A null ExpiresAt means the challenge never expires. Because the value is compared with
        // DateTime.UtcNow, a stored expiry is read as UTC. The Expire() change is saved before
        // returning failure.
        if (challenge.ExpiresAt.HasValue && challenge.ExpiresAt.Value < DateTime.UtcNow)
        {
            challenge.Expire();
            await _context.SaveChangesAsync(ct);
            return new AcceptChallengeResult { Success = false, ErrorMessage = "Challenge has expired." };
        }

        // If challenge was sent to a specific opponent, verify they are the one accepting
        if (challenge.OpponentId.HasValue)
        {
            // Only the named opponent may accept; anyone else gets a failure and nothing is saved.
            if (challenge.OpponentId.Value != userId)
                return new AcceptChallengeResult { Success = false, ErrorMessage = "This challenge was sent to a different user." };

            challenge.Accept();
        }
        else
        {
            // Open challenge - anyone can accept
            challenge.AcceptByOpponent(userId);
        }

        // A single save persists whichever accept path ran above.
        await _context.SaveChangesAsync(ct);

        return new AcceptChallengeResult { Success = true };
    }
}
