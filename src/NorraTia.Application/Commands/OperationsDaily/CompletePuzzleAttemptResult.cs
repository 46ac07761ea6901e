using System.Collections.Generic;

namespace NorraTia.Application.Commands.OperationsDaily;

/// <summary>
/// Result of completing a puzzle attempt
/// </summary>
public class CompletePuzzleAttemptResult
{
    /// <summary>
    /// Whether the operation was successful
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Points earned from this attempt (if successful)
    /// </summary>
    public int PointsEarned { get; set; }

    /// <summary>
    /// Bonus points from completing within time limit
    /// </summary>
    public int TimeBonusPoints { get; set; }

    /// <summary>
    /// Bonus points from completing within target moves
    /// </summary>
    public int MoveBonusPoints { get; set; }

    /// <summary>
    /// Bonus points from puzzle streak (7, 30, 100 days)
    /// </summary>
    public int StreakBonusPoints { get; set; }

    /// <summary>
    /// Bonus points from being the first to complete today's puzzle
    /// </summary>
    public int FirstCompletionBonus { get; set; }

    /// <summary>
    /// Total points awarded from base points + bonuses
    /// </summary>
    public int TotalPoints { get; set; }

    /// <summary>
    /// Updated puzzle streak
    /// </summary>
    public int NewStreak { get; set; }

    /// <summary>
    /// Updated leaderboard rank
    /// </summary>
    public int LeaderboardRank { get; set; }

    /// <summary>
    /// Whether this was a new personal best
    /// </summary>
    public bool IsNewPersonalBest { get; set; }

    /// <summary>
    /// Error message if operation failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Achievement points earned
    /// </summary>
    public int AchievementPointsEarned { get; set; }

    /// <summary>
    /// List of achievements unlocked from this puzzle completion
    /// </summary>
    public List<string> UnlockedAchievements { get; set; } = new();
}
