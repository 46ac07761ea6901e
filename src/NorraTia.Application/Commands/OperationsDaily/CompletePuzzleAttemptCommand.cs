/*
 * Validates and handles a request to finish the current user's daily puzzle attempt, turning it
 * into stored points, puzzle statistics, profile totals, a leaderboard rank and a personal-best
 * flag. The handler loads the user's open attempt with its puzzle and lets the attempt entity
 * compute its points. It then adds any first-completion bonus, records the outcome on the puzzle
 * and profile, ranks the attempt, and settles which of the user's attempts counts as best, all
 * before one SaveChangesAsync. Achievement checks run only after that save, so their failure
 * cannot undo the completion. The handler reports failures as results with Success false and an
 * ErrorMessage rather than throwing.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.OperationsDaily;

#region Command

/// <summary>
/// Command to complete a puzzle attempt and calculate final scores.
/// </summary>
public class CompletePuzzleAttemptCommand : ICommand<CompletePuzzleAttemptResult>
{
    /// <summary>
    /// The attempt ID to complete.
    /// </summary>
    public Guid AttemptId { get; set; }

    /// <summary>
    /// Whether the puzzle was solved successfully.
    /// </summary>
    public bool WasSuccessful { get; set; }

    /// <summary>
    /// Number of moves taken to solve (for move puzzles).
    /// </summary>
    public int? MovesTaken { get; set; }

    /// <summary>
    /// User's solution (for non-move puzzles).
    /// </summary>
    public string? UserSolution { get; set; }
}

#endregion

#region Result

/// <summary>
/// Result of completing a puzzle attempt.
/// </summary>
public class CompletePuzzleAttemptResult
{
    /// <summary>
    /// Whether the operation succeeded.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if operation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Points earned from this attempt.
    /// </summary>
    public int PointsEarned { get; set; }

    /// <summary>
    /// Time bonus component of points.
    /// </summary>
    public int TimeBonusPoints { get; set; }

    /// <summary>
    /// Move efficiency bonus.
    /// </summary>
    public int MoveBonusPoints { get; set; }

    /// <summary>
    /// Streak bonus component.
    /// </summary>
    public int StreakBonusPoints { get; set; }

    /// <summary>
    /// First completion bonus.
    /// </summary>
    public int FirstCompletionBonus { get; set; }

    /// <summary>
    /// User's total operations points after this attempt.
    /// </summary>
    public int TotalPoints { get; set; }

    /// <summary>
    /// Current streak after this attempt.
    /// </summary>
    public int NewStreak { get; set; }

    /// <summary>
    /// User's leaderboard rank for this puzzle.
    /// </summary>
    public int LeaderboardRank { get; set; }

    /// <summary>
    /// Whether this was a personal best.
    /// </summary>
    public bool IsNewPersonalBest { get; set; }

    /// <summary>
    /// Achievement codes unlocked by this completion.
    /// </summary>
    public List<string> UnlockedAchievements { get; set; } = [];

    /// <summary>
    /// Number of extra achievement points earned.
    /// </summary>
    public int AchievementPointsEarned { get; set; }
}

#endregion

#region Validator

/// <summary>
/// Validator for CompletePuzzleAttemptCommand.
/// </summary>
public class CompletePuzzleAttemptCommandValidator : AbstractValidator<CompletePuzzleAttemptCommand>
{
    public CompletePuzzleAttemptCommandValidator()
    {
        // Guid.Empty fails NotEmpty, so a command whose AttemptId was never set is rejected.
        RuleFor(x => x.AttemptId)
            .NotEmpty().WithMessage("Attempt ID is required");

        // A null MovesTaken passes, and the handler then uses 0 moves; only a supplied value below
        // 0 fails.
        RuleFor(x => x.MovesTaken)
            .GreaterThanOrEqualTo(0).When(x => x.MovesTaken.HasValue)
            .WithMessage("Moves taken must be non-negative");
    }
}

#endregion

#region Handler

/// <summary>
/// Handler for CompletePuzzleAttemptCommand.
/// Calculates final scores and updates leaderboard.
/// </summary>
public class CompletePuzzleAttemptCommandHandler : ICommandHandler<CompletePuzzleAttemptCommand, CompletePuzzleAttemptResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<CompletePuzzleAttemptCommandHandler> _logger;
    /// <summary>
    /// Called only for successful attempts and only after the completion has been saved.
    /// </summary>
    private readonly IAchievementProgressService _achievementProgressService;

    public CompletePuzzleAttemptCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<CompletePuzzleAttemptCommandHandler> logger,
        IAchievementProgressService achievementProgressService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
        _achievementProgressService = achievementProgressService;
    }

    /// <summary>
    /// Steps run in a fixed order: Complete must come before the first-completion check, which
    /// reads attempt.CompletedAt. Ranking reads attempt.PointsEarned, so it must follow the bonus
    /// that can raise it.
    /// </summary>
    public async Task<CompletePuzzleAttemptResult> HandleAsync(CompletePuzzleAttemptCommand command, CancellationToken cancellationToken = default)
    {
        var userId = _currentUserService.UserId;
        // Guid.Empty stands for no authenticated user, and the handler returns before touching the
        // database.
        if (userId == Guid.Empty)
        {
            return new CompletePuzzleAttemptResult
            {
                Success = false,
                ErrorMessage = "User not authenticated"
            };
        }

        try
        {
            #region Load Attempt

            // Filtering on UserId makes another user's attempt indistinguishable from a missing
            // one, and soft-deleted attempts are skipped. Puzzle is included because Complete,
            // RecordAttempt and the perfect-completion check read its values.
            var attempt = await _context.DailyPuzzleAttempts
                .Include(a => a.Puzzle)
                .Include(a => a.User)
                .FirstOrDefaultAsync(a => a.Id == command.AttemptId && a.UserId == userId && a.DeletedAt == null, cancellationToken);

            if (attempt == null)
            {
                return new CompletePuzzleAttemptResult
                {
                    Success = false,
                    ErrorMessage = "Attempt not found or access denied"
                };
            }

            // An attempt can be completed only once, so its points, puzzle statistics and profile
            // totals are counted a single time.
            if (attempt.CompletedAt != null)
            {
                return new CompletePuzzleAttemptResult
                {
                    Success = false,
                    ErrorMessage = "Attempt already completed"
                };
            }

            #endregion

            #region Complete Attempt

            // Calculate points using the attempt entity's built-in calculation
            attempt.Complete(
                command.WasSuccessful,
                command.MovesTaken ?? 0,
                command.UserSolution,
                attempt.Puzzle.BasePoints,
                attempt.Puzzle.OptimalMoves,
                attempt.Puzzle.TargetTimeSeconds
            );

            #endregion

            #region Check First Completion

            // Looks across all users, not just this one: the attempt is first when no other
            // non-deleted successful attempt on the same puzzle has a CompletedAt earlier than
            // this attempt's.
            var isFirstCompletion = !await _context.DailyPuzzleAttempts
                .AnyAsync(a => 
                    a.PuzzleId == attempt.PuzzleId && 
                    a.WasSuccessful && 
                    a.CompletedAt < attempt.CompletedAt &&
                    a.DeletedAt == null, cancellationToken);

            if (isFirstCompletion && command.WasSuccessful)
            {
                // A flat 100-point bonus, applied only when the attempt also succeeded.
                attempt.MarkAsFirstCompletion(100); // Bonus points for first completion
            }

            #endregion

            #region Update Puzzle Stats

            // Update puzzle's attempt statistics
            attempt.Puzzle.RecordAttempt(command.WasSuccessful, attempt.CompletionTimeSeconds);

            #endregion

            #region Update User Profile

            var profile = await _context.UserOperationsProfiles
                .FirstOrDefaultAsync(p => p.UserId == userId && p.DeletedAt == null, cancellationToken);

            // A missing profile skips the update, and the result then reports 0 for TotalPoints
            // and NewStreak; failed attempts never touch the profile.
            if (profile != null && command.WasSuccessful)
            {
                profile.CompleteSession(attempt.PointsEarned);
            }

            #endregion

            #region Calculate Leaderboard Rank

            // Get rank among the best attempts for this puzzle
            var betterAttempts = await _context.DailyPuzzleAttempts
                .Where(a => 
                    a.PuzzleId == attempt.PuzzleId && 
                    a.WasSuccessful && 
                    a.IsBestAttempt &&
                    a.DeletedAt == null &&
                    (a.PointsEarned > attempt.PointsEarned || 
                     (a.PointsEarned == attempt.PointsEarned && a.CompletionTimeSeconds < attempt.CompletionTimeSeconds)))
                .CountAsync(cancellationToken);

            // The rank counts other users' best successful attempts that beat this one, either by
            // having more points or by equal points and a shorter time. For example, 3 such
            // attempts give rank 4. Because both comparisons are strict, the attempt cannot count
            // against itself.
            var leaderboardRank = betterAttempts + 1;
            attempt.SetLeaderboardRank(leaderboardRank);

            #endregion

            #region Update Personal Best

            // Check if this is a personal best
            var previousBest = await _context.DailyPuzzleAttempts
                .Where(a => 
                    a.PuzzleId == attempt.PuzzleId && 
                    a.UserId == userId && 
                    a.DeletedAt == null &&
                    a.Id != attempt.Id &&
                    a.IsBestAttempt)
                .FirstOrDefaultAsync(cancellationToken);

            // With no earlier best for this user and puzzle, the attempt keeps whatever best flag
            // it already carries.
            if (previousBest != null)
            {
                // Only strictly more points replaces the old best; a tie keeps the earlier attempt
                // as best.
                if (attempt.PointsEarned > previousBest.PointsEarned)
                {
                    previousBest.SetBestAttempt(false);
                }
                else
                {
                    attempt.SetBestAttempt(false);
                }
            }

            #endregion

            // One save commits the attempt, puzzle statistics, profile and both best flags
            // together; the rank and first-completion counts were read from the state before this
            // save.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "User {UserId} completed puzzle attempt {AttemptId} - Success: {WasSuccessful}, Points: {PointsEarned}, Rank: {Rank}",
                userId, attempt.Id, command.WasSuccessful, attempt.PointsEarned, leaderboardRank);

            #region Achievement Check

            // These defaults are what the result carries when the attempt failed or the
            // achievement check threw.
            var unlockedAchievementCodes = new List<string>();
            var achievementPoints = 0;

            if (command.WasSuccessful)
            {
                try
                {
                    // These codes are checked on every success; first-place and perfect codes are
                    // added only when their conditions hold.
                    var achievementCodesToCheck = new List<string>
                    {
                        "DAILY_FIRST", "DAILY_7",
                        "STREAK_3", "STREAK_7", "STREAK_30", "STREAK_100",
                        "POINTS_1000", "POINTS_10000", "POINTS_100000"
                    };

                    // Check leaderboard achievements
                    if (leaderboardRank == 1)
                        achievementCodesToCheck.Add("DAILY_FIRST_PLACE");

                    // Check perfect completion
                    if (attempt.MovesTaken <= attempt.Puzzle.OptimalMoves &&
                        attempt.CompletionTimeSeconds <= attempt.Puzzle.TargetTimeSeconds)
                    {
                        // Both limits must hold. For example, 12 moves against an optimal 12,
                        // taking 200 seconds against a 240-second target, qualifies; 13 moves
                        // would not.
                        achievementCodesToCheck.Add("DAILY_PERFECT");
                    }

                    var achievementResults = await _achievementProgressService.CheckAchievementsAsync(
                        userId, achievementCodesToCheck, cancellationToken);

                    // Only achievements the service marks as just unlocked are reported, so ones
                    // already held add neither codes nor points.
                    unlockedAchievementCodes = achievementResults
                        .Where(a => a.WasJustUnlocked)
                        .Select(a => a.AchievementCode)
                        .ToList();
                    achievementPoints = achievementResults
                        .Where(a => a.WasJustUnlocked)
                        .Sum(a => a.PointsEarned);

                    if (unlockedAchievementCodes.Any())
                    {
                        _logger.LogInformation(
                            "User {UserId} unlocked {Count} achievements: {Achievements}",
                            userId, unlockedAchievementCodes.Count, string.Join(", ", unlockedAchievementCodes));
                    }
                }
                catch (Exception ex)
                {
                    // Don't fail the whole operation if achievement check fails
                    _logger.LogError(ex, "Failed to check achievements for user {UserId}", userId);
                }
            }

            #endregion

            #region Build Result

            // IsNewPersonalBest mirrors the attempt's best flag as left by the personal-best step.
            return new CompletePuzzleAttemptResult
            {
                Success = true,
                PointsEarned = attempt.PointsEarned,
                TimeBonusPoints = attempt.TimeBonusPoints,
                MoveBonusPoints = attempt.MoveBonusPoints,
                StreakBonusPoints = attempt.StreakBonusPoints,
                FirstCompletionBonus = attempt.FirstCompletionBonus,
                TotalPoints = profile?.TotalPoints ?? 0,
                NewStreak = profile?.CurrentStreak ?? 0,
                LeaderboardRank = leaderboardRank,
                IsNewPersonalBest = attempt.IsBestAttempt,
                UnlockedAchievements = unlockedAchievementCodes,
                AchievementPointsEarned = achievementPoints
            };

            #endregion
        }
        catch (Exception ex)
        {
            // This catch also covers SaveChangesAsync, so any failure reaches the caller only as a
            // generic message, with details kept in the log.
            _logger.LogError(ex, "Error completing puzzle attempt {AttemptId}", command.AttemptId);
            return new CompletePuzzleAttemptResult
            {
                Success = false,
                ErrorMessage = "An error occurred while completing the puzzle"
            };
        }
    }
}

#endregion
