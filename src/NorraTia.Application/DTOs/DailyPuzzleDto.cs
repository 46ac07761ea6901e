/*
 * Defines two read shapes for daily puzzles. DailyPuzzleDto joins one puzzle's schedule and
 * scoring targets with its overall attempt statistics and the viewing user's own status.
 * DailyPuzzleLeaderboardEntryDto describes one ranked completion, with its points split into time,
 * move, streak and first-completion bonuses.
 */
namespace NorraTia.Application.DTOs;

/// <summary>
/// Daily puzzle data transfer object
/// </summary>
public class DailyPuzzleDto
{
    public Guid Id { get; set; }
    public DateTime PuzzleDate { get; set; }
    public int PuzzleNumber { get; set; }
    public string PuzzleType { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int DifficultyLevel { get; set; }
    /// <summary>
    /// Stored as a plain string; this class imposes no format on it.
    /// </summary>
    public string Configuration { get; set; } = string.Empty;
    public int OptimalMoves { get; set; }
    public int TargetTimeSeconds { get; set; }
    public int BasePoints { get; set; }
    public int TotalAttempts { get; set; }
    public int SuccessfulCompletions { get; set; }
    /// <summary>
    /// Nullable, so a puzzle with no recorded average completion time can be told apart from an
    /// average of zero.
    /// </summary>
    public decimal? AverageCompletionTime { get; set; }
    public decimal SuccessRate { get; set; }
    public bool IsActive { get; set; }
    public DateTime AvailableFrom { get; set; }
    public DateTime ExpiresAt { get; set; }

    // User's attempt status
    public bool HasUserAttempted { get; set; }
    public bool HasUserCompleted { get; set; }
    /// <summary>
    /// Best score and rank stay null when the user has none, which keeps them distinct from a real
    /// score of zero.
    /// </summary>
    public int? UserBestScore { get; set; }
    public int? UserBestRank { get; set; }
}

/// <summary>
/// Leaderboard entry for daily puzzle
/// </summary>
public class DailyPuzzleLeaderboardEntryDto
{
    public int Rank { get; set; }
    public Guid UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public int PointsEarned { get; set; }
    public int MovesTaken { get; set; }
    /// <summary>
    /// Decimal, so completion times can hold fractional seconds.
    /// </summary>
    public decimal CompletionTimeSeconds { get; set; }
    public int TimeBonusPoints { get; set; }
    public int MoveBonusPoints { get; set; }
    public int StreakBonusPoints { get; set; }
    public int FirstCompletionBonus { get; set; }
    public DateTime CompletedAt { get; set; }
    public int StreakAtAttempt { get; set; }
}
