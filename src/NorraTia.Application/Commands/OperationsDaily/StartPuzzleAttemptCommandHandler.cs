/*
 * Starts a daily puzzle attempt for the signed-in user and returns its Id, start time and the
 * user's current streak. HandleAsync rejects unauthenticated users, missing or soft-deleted
 * puzzles and puzzles whose IsAvailable check fails. It then loads or creates the user's
 * operations profile and records a DailyPuzzleAttempt. Errors are reported through Success and
 * ErrorMessage rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.OperationsDaily;

public class StartPuzzleAttemptCommandHandler : ICommandHandler<StartPuzzleAttemptCommand, StartPuzzleAttemptResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<StartPuzzleAttemptCommandHandler> _logger;

    public StartPuzzleAttemptCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<StartPuzzleAttemptCommandHandler> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<StartPuzzleAttemptResult> HandleAsync(StartPuzzleAttemptCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var userId = _currentUserService.UserId;
            // The user comes from ICurrentUserService rather than the command, and Guid.Empty is
            // treated as no signed-in user.
            if (userId == Guid.Empty)
            {
                return new StartPuzzleAttemptResult
                {
                    Success = false,
                    ErrorMessage = "User not authenticated"
                };
            }

            // Verify puzzle exists and is available
            var puzzle = await _context.OperationsDailies
                .Where(p => p.Id == command.PuzzleId && p.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (puzzle == null)
            {
                return new StartPuzzleAttemptResult
                {
                    Success = false,
                    ErrorMessage = "Puzzle not found"
                };
            }

            // Existence and availability are checked separately, so the caller can tell a missing
            // puzzle from one that exists but cannot be played now.
            if (!puzzle.IsAvailable())
            {
                return new StartPuzzleAttemptResult
                {
                    Success = false,
                    ErrorMessage = "Puzzle is not currently available"
                };
            }

            // Get or create user profile
            var profile = await _context.UserOperationsProfiles
                .Where(p => p.UserId == userId && p.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (profile == null)
            {
                // A first-time player gets a profile here; it is only added to the context and is
                // written by the same SaveChangesAsync as the attempt.
                profile = UserOperationsProfile.Create(userId);
                await _context.UserOperationsProfiles.AddAsync(profile, cancellationToken);
            }

            // Create the attempt
            var attempt = DailyPuzzleAttempt.Create(userId, command.PuzzleId, profile.CurrentStreak);
            // The attempt was created with the profile's CurrentStreak at this moment, and the
            // same value is returned in the result.
            await _context.DailyPuzzleAttempts.AddAsync(attempt, cancellationToken);

            // One save persists the new profile, if any, together with the attempt; if it throws,
            // the catch returns a generic message and the exception is only logged.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User {UserId} started puzzle attempt {AttemptId} for puzzle {PuzzleId}",
                userId, attempt.Id, command.PuzzleId);

            return new StartPuzzleAttemptResult
            {
                Success = true,
                AttemptId = attempt.Id,
                StartedAt = attempt.StartedAt,
                CurrentStreak = profile.CurrentStreak
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting puzzle attempt for puzzle {PuzzleId}", command.PuzzleId);
            return new StartPuzzleAttemptResult
            {
                Success = false,
                ErrorMessage = "An error occurred while starting the puzzle"
            };
        }
    }
}
