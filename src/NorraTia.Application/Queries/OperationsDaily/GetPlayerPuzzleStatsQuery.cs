/*
 * Plain data carriers for a player's puzzle statistics: one summary object with overall, time,
 * streak and achievement figures, plus lists of per-type and per-difficulty rows. Nothing here
 * computes or checks values, so agreement between totals and breakdown rows depends on whatever
 * code fills them.
 */
namespace NorraTia.Application.Queries.OperationsDaily;

/// <summary>
/// Comprehensive puzzle statistics for a player.
/// </summary>
public class PlayerPuzzleStatsDto
{
    public Guid UserId { get; set; }
    /// <summary>
    /// Starts as an empty string rather than null, so it can be read before it is set.
    /// </summary>
    public string PlayerName { get; set; } = string.Empty;

    // Overall stats
    public int TotalAttempts { get; set; }
    public int SuccessfulAttempts { get; set; }
    public decimal CompletionRate { get; set; }
    public int TotalPoints { get; set; }
    public int GlobalRank { get; set; }
    public int OrganizationRank { get; set; }

    // Time statistics
    public int AverageCompletionTimeSeconds { get; set; }
    public int BestCompletionTimeSeconds { get; set; }
    public int TotalTimeSpentSeconds { get; set; }

    // Efficiency
    public decimal AverageMovesPerPuzzle { get; set; }
    public int PerfectSolutionsCount { get; set; }

    // Streaks
    public int CurrentStreak { get; set; }
    public int LongestStreak { get; set; }
    /// <summary>
    /// Nullable, so a player with no attempts can have no date rather than a default value.
    /// </summary>
    public DateTime? LastAttemptDate { get; set; }

    // Achievements
    public int AchievementsUnlocked { get; set; }
    public int TotalAchievementPoints { get; set; }

    // Breakdowns
    public List<PlayerPuzzleTypeStatDto> PuzzleTypeBreakdown { get; set; } = new();
    public List<PlayerDifficultyStatDto> DifficultyBreakdown { get; set; } = new();

    public DateTime? FirstAttemptDate { get; set; }
    public DateTime? LastCompletedDate { get; set; }
}

/// <summary>
/// Statistics broken down by puzzle type.
/// </summary>
public class PlayerPuzzleTypeStatDto
{
    public string PuzzleType { get; set; } = string.Empty;
    public int AttemptsCount { get; set; }
    public int SuccessCount { get; set; }
    public decimal CompletionRate { get; set; }
    public int BestTimeSeconds { get; set; }
    public int PointsEarned { get; set; }
}

/// <summary>
/// Statistics broken down by difficulty level.
/// </summary>
public class PlayerDifficultyStatDto
{
    public int DifficultyLevel { get; set; }
    /// <summary>
    /// Stored separately from DifficultyLevel, so nothing here keeps the number and name matched.
    /// </summary>
    public string DifficultyName { get; set; } = string.Empty;
    public int AttemptsCount { get; set; }
    public int SuccessCount { get; set; }
    public decimal CompletionRate { get; set; }
    public int PointsEarned { get; set; }
}
