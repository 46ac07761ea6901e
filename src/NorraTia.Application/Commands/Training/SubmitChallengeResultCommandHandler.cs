/*
 * Records the signed-in user's result in a two-person training challenge and, once both sides are
 * in, gives XP to both players. HandleAsync first runs its guards: the user must be signed in, the
 * challenge must exist and not be deleted, the user must be a participant, the challenge must not
 * be completed, and the user must not have submitted already. It then passes the scores to the
 * challenge entity and reads Status, WinnerId and IsDraw back from it. If the challenge is now
 * complete, CalculateXp runs once for each side and both values are stored on the challenge before
 * one save. A failed guard returns Success false instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

/// <summary>
/// Handler for SubmitChallengeResultCommand
/// </summary>
public class SubmitChallengeResultCommandHandler : ICommandHandler<SubmitChallengeResultCommand, SubmitChallengeResultResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ITrainingGamificationService _gamificationService;

    // XP rewards for challenge outcomes
    private const int WinnerXp = 100;
    /// <summary>
    /// With these values, a winner with a perfect score gets 100 + 50 = 150 XP, a loser with a
    /// perfect score gets 25 + 50 = 75, and a draw without one gets 50.
    /// </summary>
    private const int LoserXp = 25;
    private const int DrawXp = 50;
    private const int PerfectBonusXp = 50;

    public SubmitChallengeResultCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ITrainingGamificationService gamificationService)
    {
        _context = context;
        _currentUserService = currentUserService;
        _gamificationService = gamificationService;
    }

    public async Task<SubmitChallengeResultResult> HandleAsync(
        SubmitChallengeResultCommand command,
        CancellationToken ct = default)
    {
        var userId = _currentUserService.UserId;
        if (userId == Guid.Empty)
        {
            return new SubmitChallengeResultResult
            {
                Success = false,
                ErrorMessage = "User not authenticated."
            };
        }

        // Find the challenge
        var challenge = await _context.TrainingChallenges
            .FirstOrDefaultAsync(c => c.Id == command.ChallengeId && c.DeletedAt == null, ct);

        if (challenge == null)
        {
            return new SubmitChallengeResultResult
            {
                Success = false,
                ErrorMessage = "Challenge not found."
            };
        }

        // Verify user is a participant
        var isChallenger = challenge.ChallengerId == userId;
        // If ChallengerId and OpponentId were the same user, both flags would be true, and every
        // later branch would take the challenger path.
        var isOpponent = challenge.OpponentId == userId;

        if (!isChallenger && !isOpponent)
        {
            return new SubmitChallengeResultResult
            {
                Success = false,
                ErrorMessage = "You are not a participant in this challenge."
            };
        }

        // Check if challenge is already completed
        if (challenge.Status == "Completed")
        {
            return new SubmitChallengeResultResult
            {
                Success = false,
                ErrorMessage = "Challenge is already completed."
            };
        }

        // Check if user already submitted
        if (isChallenger && challenge.ChallengerCompletedAt.HasValue)
        {
            return new SubmitChallengeResultResult
            {
                Success = false,
                ErrorMessage = "You have already submitted your results."
            };
        }

        // Each side has its own completion timestamp, so one player's submission never blocks the
        // other's.
        if (isOpponent && challenge.OpponentCompletedAt.HasValue)
        {
            return new SubmitChallengeResultResult
            {
                Success = false,
                ErrorMessage = "You have already submitted your results."
            };
        }

        // Submit results
        if (isChallenger)
        {
            // The entity records the scores, and completion and the winner are worked out inside
            // it. This handler only reads the outcome afterwards.
            challenge.SubmitChallengerResults(command.CorrectCount, command.Score, command.TimeMs);
        }
        else
        {
            challenge.SubmitOpponentResults(command.CorrectCount, command.Score, command.TimeMs);
        }

        // Calculate XP if challenge is now complete
        int xpEarned = 0;
        // Status is checked again here because "Completed" was rejected earlier, so it can only be
        // set now by the submit call above. That means only the submission that finishes the
        // challenge assigns XP. The check is an exact, case-sensitive string match.
        if (challenge.Status == "Completed")
        {
            // Calculate XP for challenger
            var challengerXp = CalculateXp(
                challenge,
                challenge.WinnerId == challenge.ChallengerId,
                challenge.IsDraw,
                challenge.ChallengerCorrectCount ?? 0,
                challenge.QuestionCount);

            // Calculate XP for opponent
            var opponentXp = CalculateXp(
                challenge,
                challenge.WinnerId == challenge.OpponentId,
                challenge.IsDraw,
                challenge.OpponentCorrectCount ?? 0,
                challenge.QuestionCount);

            // Set XP rewards on challenge
            challenge.SetXpRewards(challengerXp, opponentXp);

            // Get the current user's XP
            xpEarned = isChallenger ? challengerXp : opponentXp;
        }

        // One save writes the submitted scores and the XP rewards together. None of the failure
        // returns above save anything.
        await _context.SaveChangesAsync(ct);

        var result = new SubmitChallengeResultResult
        {
            Success = true,
            IsComplete = challenge.Status == "Completed",
            YourScore = isChallenger ? challenge.ChallengerScore : challenge.OpponentScore,
            XpEarned = xpEarned
        };

        if (challenge.Status == "Completed")
        {
            // OpponentScore, IsDraw and YouWon are filled in only after completion, so the first
            // player to submit gets their default values.
            result.OpponentScore = isChallenger ? challenge.OpponentScore : challenge.ChallengerScore;
            result.IsDraw = challenge.IsDraw;
            // A draw is excluded here even if WinnerId happened to match the user.
            result.YouWon = !challenge.IsDraw && challenge.WinnerId == userId;
        }

        return result;
    }

    /// <summary>
    /// A draw takes precedence over the winner flag, so a draw always starts from DrawXp. A null
    /// correct count is passed as 0, so it can only earn the bonus when questionCount is also 0,
    /// and that case is excluded by the questionCount &gt; 0 check.
    /// </summary>
    private static int CalculateXp(
        TrainingChallenge challenge,
        bool isWinner,
        bool isDraw,
        int correctCount,
        int questionCount)
    {
        int xp;

        if (isDraw)
        {
            xp = DrawXp;
        }
        else if (isWinner)
        {
            xp = WinnerXp;
        }
        else
        {
            xp = LoserXp;
        }

        // Perfect score bonus
        if (correctCount == questionCount && questionCount > 0)
        {
            xp += PerfectBonusXp;
        }

        return xp;
    }
}
