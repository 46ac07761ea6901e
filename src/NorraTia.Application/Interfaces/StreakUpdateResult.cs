namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of a streak update operation.
/// </summary>
public class StreakUpdateResult
{
    /// <summary>
    /// Whether the update was successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// The current streak count after the update.
    /// </summary>
    public int CurrentStreak { get; set; }

    /// <summary>
    /// The previous streak count before the update.
    /// </summary>
    public int PreviousStreak { get; set; }

    /// <summary>
    /// Whether the streak was extended.
    /// </summary>
    public bool StreakExtended { get; set; }

    /// <summary>
    /// Whether the streak was broken.
    /// </summary>
    public bool StreakBroken { get; set; }

    /// <summary>
    /// Whether a streak freeze was used to protect the streak.
    /// </summary>
    public bool StreakFreezeUsed { get; set; }

    /// <summary>
    /// Any new milestones achieved.
    /// </summary>
    public List<int> NewMilestonesAchieved { get; set; } = new();

    /// <summary>
    /// The current streak multiplier.
    /// </summary>
    public decimal StreakMultiplier { get; set; }

    /// <summary>
    /// Error message if Success is false.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Represents a streak entry on the leaderboard.
/// </summary>
public class StreakLeaderboardEntry
{
    /// <summary>
    /// Rank position on the leaderboard.
    /// </summary>
    public int Rank { get; set; }

    /// <summary>
    /// User ID.
    /// </summary>
    public Guid UserId { get; set; }

    /// <summary>
    /// Display name.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Avatar URL.
    /// </summary>
    public string? AvatarUrl { get; set; }

    /// <summary>
    /// Current streak count.
    /// </summary>
    public int CurrentStreak { get; set; }

    /// <summary>
    /// Best streak count.
    /// </summary>
    public int BestStreak { get; set; }

    /// <summary>
    /// Total puzzles completed.
    /// </summary>
    public int TotalPuzzlesCompleted { get; set; }

    /// <summary>
    /// Total points earned.
    /// </summary>
    public int TotalPointsEarned { get; set; }
}
