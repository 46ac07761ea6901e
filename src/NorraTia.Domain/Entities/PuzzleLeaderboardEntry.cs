using NorraTia.SharedKernel;
using NorraTia.Domain.Identity;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Cached leaderboard data for performance.
/// Recalculated periodically (hourly/daily) to avoid expensive queries.
/// </summary>
public class PuzzleLeaderboardEntry : BaseEntity
{
    /// <summary>
    /// Gets or sets the puzzle ID for daily leaderboards (null for weekly/monthly/allTime/streak).
    /// </summary>
    public Guid? PuzzleId { get; private set; }

    /// <summary>
    /// Gets or sets the puzzle for daily leaderboards.
    /// </summary>
    public virtual OperationsDaily? Puzzle { get; private set; }

    /// <summary>
    /// Gets the leaderboard type ("Daily", "Weekly", "Monthly", "AllTime", "Streak").
    /// </summary>
    public string LeaderboardType { get; private set; } = string.Empty;

    /// <summary>
    /// Gets or sets the period start date (null for AllTime and daily puzzle leaderboards).
    /// </summary>
    public DateTime? PeriodStart { get; private set; }

    /// <summary>
    /// Gets or sets the period end date (null for AllTime and daily puzzle leaderboards).
    /// </summary>
    public DateTime? PeriodEnd { get; private set; }

    /// <summary>
    /// Gets the user ID for this leaderboard entry.
    /// </summary>
    public Guid UserId { get; private set; }

    /// <summary>
    /// Gets the user for this leaderboard entry.
    /// </summary>
    public virtual ApplicationUser User { get; private set; } = null!;

    /// <summary>
    /// Gets the rank position (1-100).
    /// </summary>
    public int Rank { get; private set; }

    /// <summary>
    /// Gets the display name cached for performance.
    /// </summary>
    public string DisplayName { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the avatar URL cached for performance.
    /// </summary>
    public string? AvatarUrl { get; private set; }

    /// <summary>
    /// Gets or sets the leaderboard score (type-specific).
    /// Daily: points earned. Weekly/Monthly/AllTime: total points. Streak: current streak.
    /// </summary>
    public int Score { get; private set; }

    /// <summary>
    /// Gets or sets the secondary score (type-specific).
    /// Daily: moves taken. Weekly/Monthly/AllTime: puzzles completed. Streak: best streak.
    /// </summary>
    public int? SecondaryScore { get; private set; }

    /// <summary>
    /// Gets or sets the tertiary score (type-specific).
    /// Daily: completion time. Weekly/Monthly/AllTime: average score. Streak: total points.
    /// </summary>
    public decimal? TertiaryScore { get; private set; }

    /// <summary>
    /// Gets the current streak (optional for daily leaderboards).
    /// </summary>
    public int? CurrentStreak { get; private set; }

    /// <summary>
    /// Gets the best streak (optional).
    /// </summary>
    public int? BestStreak { get; private set; }

    /// <summary>
    /// Gets the number of puzzles completed in this period (optional).
    /// </summary>
    public int? PuzzlesCompleted { get; private set; }

    /// <summary>
    /// Gets the timestamp when this entry was cached.
    /// </summary>
    public DateTime CachedAt { get; private set; }

    /// <summary>
    /// Gets the timestamp when this entry expires.
    /// </summary>
    public DateTime ExpiresAt { get; private set; }

    /// <summary>
    /// Private constructor for EF Core.
    /// </summary>
    private PuzzleLeaderboardEntry() { }

    /// <summary>
    /// Creates a new leaderboard entry for a daily puzzle.
    /// </summary>
    public static PuzzleLeaderboardEntry CreateDaily(
        Guid puzzleId,
        Guid userId,
        int rank,
        string displayName,
        string? avatarUrl,
        int score,
        int movesTaken,
        decimal completionTimeSeconds,
        int? currentStreak = null)
    {
        // A daily row keeps PeriodStart and PeriodEnd null and identifies its day through
        // PuzzleId. Daily rows expire after 1 hour, weekly after 6, streak after 4, monthly after
        // 12 and all-time after 24, so faster-moving boards refresh sooner.
        return new PuzzleLeaderboardEntry
        {
            LeaderboardType = "Daily",
            PuzzleId = puzzleId,
            UserId = userId,
            Rank = rank,
            DisplayName = displayName,
            AvatarUrl = avatarUrl,
            Score = score,
            SecondaryScore = movesTaken,
            TertiaryScore = completionTimeSeconds,
            CurrentStreak = currentStreak,
            CachedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddHours(1), // Cache for 1 hour
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Creates a new leaderboard entry for a weekly period.
    /// </summary>
    public static PuzzleLeaderboardEntry CreateWeekly(
        DateTime weekStart,
        DateTime weekEnd,
        Guid userId,
        int rank,
        string displayName,
        string? avatarUrl,
        int totalPoints,
        int puzzlesCompleted,
        decimal averageScore,
        int? currentStreak = null,
        int? bestStreak = null)
    {
        // For weekly, monthly and all-time rows, puzzlesCompleted is written both to
        // SecondaryScore and to PuzzlesCompleted, so the two always agree at creation.
        return new PuzzleLeaderboardEntry
        {
            LeaderboardType = "Weekly",
            PuzzleId = null,
            PeriodStart = weekStart,
            PeriodEnd = weekEnd,
            UserId = userId,
            Rank = rank,
            DisplayName = displayName,
            AvatarUrl = avatarUrl,
            Score = totalPoints,
            SecondaryScore = puzzlesCompleted,
            TertiaryScore = averageScore,
            CurrentStreak = currentStreak,
            BestStreak = bestStreak,
            PuzzlesCompleted = puzzlesCompleted,
            CachedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddHours(6), // Cache for 6 hours
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Creates a new leaderboard entry for a monthly period.
    /// </summary>
    public static PuzzleLeaderboardEntry CreateMonthly(
        DateTime monthStart,
        DateTime monthEnd,
        Guid userId,
        int rank,
        string displayName,
        string? avatarUrl,
        int totalPoints,
        int puzzlesCompleted,
        decimal averageScore,
        int? currentStreak = null,
        int? bestStreak = null)
    {
        return new PuzzleLeaderboardEntry
        {
            LeaderboardType = "Monthly",
            PuzzleId = null,
            PeriodStart = monthStart,
            PeriodEnd = monthEnd,
            UserId = userId,
            Rank = rank,
            DisplayName = displayName,
            AvatarUrl = avatarUrl,
            Score = totalPoints,
            SecondaryScore = puzzlesCompleted,
            TertiaryScore = averageScore,
            CurrentStreak = currentStreak,
            BestStreak = bestStreak,
            PuzzlesCompleted = puzzlesCompleted,
            CachedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddHours(12), // Cache for 12 hours
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Creates a new leaderboard entry for all-time rankings.
    /// </summary>
    public static PuzzleLeaderboardEntry CreateAllTime(
        Guid userId,
        int rank,
        string displayName,
        string? avatarUrl,
        int totalPoints,
        int puzzlesCompleted,
        decimal averageScore,
        int? currentStreak = null,
        int? bestStreak = null)
    {
        return new PuzzleLeaderboardEntry
        {
            LeaderboardType = "AllTime",
            PuzzleId = null,
            PeriodStart = null,
            PeriodEnd = null,
            UserId = userId,
            Rank = rank,
            DisplayName = displayName,
            AvatarUrl = avatarUrl,
            Score = totalPoints,
            SecondaryScore = puzzlesCompleted,
            TertiaryScore = averageScore,
            CurrentStreak = currentStreak,
            BestStreak = bestStreak,
            PuzzlesCompleted = puzzlesCompleted,
            CachedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddDays(1), // Cache for 24 hours
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Creates a new leaderboard entry for streak leaderboard.
    /// </summary>
    public static PuzzleLeaderboardEntry CreateStreak(
        Guid userId,
        int rank,
        string displayName,
        string? avatarUrl,
        int currentStreak,
        int bestStreak,
        int totalPoints,
        int puzzlesCompleted)
    {
        // The streak board ranks by current streak. TertiaryScore holds the total points as a
        // decimal, for example 1250 becomes 1250m, and BestStreak is kept in both SecondaryScore
        // and BestStreak.
        return new PuzzleLeaderboardEntry
        {
            LeaderboardType = "Streak",
            PuzzleId = null,
            UserId = userId,
            Rank = rank,
            DisplayName = displayName,
            AvatarUrl = avatarUrl,
            Score = currentStreak,
            SecondaryScore = bestStreak,
            TertiaryScore = totalPoints,
            CurrentStreak = currentStreak,
            BestStreak = bestStreak,
            PuzzlesCompleted = puzzlesCompleted,
            CachedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddHours(4), // Cache for 4 hours
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Checks if this leaderboard entry has expired and needs refresh.
    /// </summary>
    public bool IsExpired()
    {
        // Unlike PushSubscription.IsExpired this uses >=, so an entry is stale at the exact expiry
        // instant.
        return DateTime.UtcNow >= ExpiresAt;
    }

    /// <summary>
    /// Updates the rank position.
    /// </summary>
    public void UpdateRank(int newRank)
    {
        // The rank is not checked against the 1 to 100 range in the summary, and other entries are
        // not reordered.
        Rank = newRank;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Extends the expiration time.
    /// </summary>
    public void ExtendExpiration(TimeSpan extension)
    {
        // The extension is added to the old expiry, not to now. A negative TimeSpan shortens it,
        // and an entry that has already expired may still be expired afterward.
        ExpiresAt = ExpiresAt.Add(extension);
        UpdatedAt = DateTime.UtcNow;
    }
}
