using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Entity representing a user's attempt to solve a daily operations puzzle
/// </summary>
public class DailyPuzzleAttempt : BaseEntity
{
    // Foreign Keys
    public Guid UserId { get; private set; }
    public Guid PuzzleId { get; private set; }

    // Navigation Properties
    public virtual ApplicationUser User { get; private set; } = null!;
    public virtual OperationsDaily Puzzle { get; private set; } = null!;

    // Timing
    public DateTime StartedAt { get; private set; }
    public DateTime? CompletedAt { get; private set; }
    public decimal? CompletionTimeSeconds { get; private set; }

    // Success metrics
    public bool WasSuccessful { get; private set; }
    public int MovesTaken { get; private set; }
    public string? UserSolution { get; private set; } // JSON: actual {"LOCOMOTIVE":"MILW-5286",...}

    // Scoring breakdown
    public int PointsEarned { get; private set; }
    public int TimeBonusPoints { get; private set; }
    public int MoveBonusPoints { get; private set; }
    public int StreakBonusPoints { get; private set; }
    public int FirstCompletionBonus { get; private set; }

    // Context at time of attempt
    public int StreakAtAttempt { get; private set; }
    public int? LeaderboardRank { get; private set; }
    public bool IsBestAttempt { get; private set; }

    // Hint system
    public int HintsUsed { get; private set; }

    // Metadata
    public string? Metadata { get; private set; } // JSON for storing additional user stats/preferences

    // Private constructor for EF Core
    private DailyPuzzleAttempt() : base() { }

    /// <summary>
    /// Factory method to create a new puzzle attempt
    /// </summary>
    public static DailyPuzzleAttempt Create(Guid userId, Guid puzzleId, int currentStreak)
    {
        // Every new attempt starts marked as best; the caller must clear the flag on older
        // attempts via SetBestAttempt.
        return new DailyPuzzleAttempt
        {
            UserId = userId,
            PuzzleId = puzzleId,
            StartedAt = DateTime.UtcNow,
            StreakAtAttempt = currentStreak,
            IsBestAttempt = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Mark the attempt as completed and calculate points
    /// </summary>
    public void Complete(
        bool wasSuccessful,
        int movesTaken,
        string userSolution,
        int basePoints,
        int optimalMoves,
        int targetTimeSeconds)
    {
        // Completing again overwrites timing and outcome but does not reset the bonus fields, so
        // stale bonuses remain when a later call skips a branch.
        CompletedAt = DateTime.UtcNow;
        WasSuccessful = wasSuccessful;
        MovesTaken = movesTaken;
        UserSolution = userSolution;

        // A failed attempt earns nothing from this method; points stay at whatever they were.
        if (wasSuccessful)
        {
            // Calculate completion time
            CompletionTimeSeconds = (decimal)(CompletedAt.Value - StartedAt).TotalSeconds;

            // Base points
            PointsEarned = basePoints;

            // Time bonus (faster = more points)
            if (CompletionTimeSeconds < targetTimeSeconds)
            {
                // Half a point per second under target, truncated: target 120, time 90.7 gives
                // (29.3 × 0.5) = 14.
                TimeBonusPoints = (int)((targetTimeSeconds - CompletionTimeSeconds.Value) * 0.5m);
                PointsEarned += TimeBonusPoints;
            }

            // Move bonus (efficiency)
            if (movesTaken <= optimalMoves)
            {
                // Matching optimal earns 10; each move fewer adds 10 more, e.g. optimal 8, taken 6
                // gives 30.
                MoveBonusPoints = (optimalMoves - movesTaken + 1) * 10;
                PointsEarned += MoveBonusPoints;
            }

            // Streak bonus (maintained engagement)
            if (StreakAtAttempt > 0)
            {
                var streakMultiplier = 0.10m; // 10% per streak day
                // Computed from base points only, truncated: base 100, streak 3 gives 30.
                StreakBonusPoints = (int)(basePoints * StreakAtAttempt * streakMultiplier);
                PointsEarned += StreakBonusPoints;
            }

            // Hint penalty
            if (HintsUsed > 0)
            {
                var hintPenalty = HintsUsed * 20; // 20 points per hint
                // Penalty applies to the full total including bonuses and is floored at zero;
                // hints used after Complete do not reduce points.
                PointsEarned = Math.Max(0, PointsEarned - hintPenalty);
            }
        }

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark as first completion bonus
    /// </summary>
    public void MarkAsFirstCompletion(int bonusPoints)
    {
        FirstCompletionBonus = bonusPoints;
        // Adds on top of the current total, so calling it twice counts the bonus twice.
        PointsEarned += bonusPoints;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update leaderboard rank
    /// </summary>
    public void SetLeaderboardRank(int rank)
    {
        LeaderboardRank = rank;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark as best attempt for this user on this puzzle
    /// </summary>
    public void SetBestAttempt(bool isBest)
    {
        IsBestAttempt = isBest;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Increment hint usage counter
    /// </summary>
    public void UseHint()
    {
        HintsUsed++;
        UpdatedAt = DateTime.UtcNow;
    }
}
