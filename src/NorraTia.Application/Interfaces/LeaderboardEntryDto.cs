/*
 * Leaderboard DTOs: one ranked row per user, one user's rank within a single board, and a summary
 * of that user's rank on five boards, each of which may be null.
 */
namespace NorraTia.Application.Interfaces;

public class LeaderboardEntryDto
{
    public int Rank { get; set; }
    public Guid UserId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public int Score { get; set; }
    /// <summary>
    /// The nullable stats default to null, whereas Score defaults to 0.
    /// </summary>
    public int? MovesTaken { get; set; }
    public decimal? CompletionTime { get; set; }
    public int? CurrentStreak { get; set; }
    public int? BestStreak { get; set; }
    public int? PuzzlesCompleted { get; set; }
    public bool IsCurrentUser { get; set; }
}

public class UserRankResult
{
    public int Rank { get; set; }
    public int TotalParticipants { get; set; }
    public int Score { get; set; }
    /// <summary>
    /// Percentile is stored as given; nothing here computes it from Rank and TotalParticipants.
    /// </summary>
    public decimal Percentile { get; set; }
}

public class UserLeaderboardSummary
{
    public Guid UserId { get; set; }
    public UserRankResult? DailyRank { get; set; }
    public UserRankResult? WeeklyRank { get; set; }
    public UserRankResult? MonthlyRank { get; set; }
    public UserRankResult? AllTimeRank { get; set; }
    public UserRankResult? StreakRank { get; set; }
}
