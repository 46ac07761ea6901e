namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing leaderboards and rankings.
/// </summary>
public interface ILeaderboardService
{
    /// <summary>
    /// Gets daily leaderboard for a specific puzzle.
    /// </summary>
    Task<List<LeaderboardEntryDto>> GetDailyLeaderboardAsync(
        Guid puzzleId,
        int limit = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets weekly leaderboard.
    /// </summary>
    Task<List<LeaderboardEntryDto>> GetWeeklyLeaderboardAsync(
        DateTime? weekStart = null,
        int limit = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets monthly leaderboard.
    /// </summary>
    Task<List<LeaderboardEntryDto>> GetMonthlyLeaderboardAsync(
        DateTime? monthStart = null,
        int limit = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all-time leaderboard.
    /// </summary>
    Task<List<LeaderboardEntryDto>> GetAllTimeLeaderboardAsync(
        int limit = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a user's rank in a leaderboard.
    /// </summary>
    Task<UserRankResult> GetUserRankAsync(
        Guid userId,
        string leaderboardType,
        Guid? puzzleId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets user's position across multiple leaderboards.
    /// </summary>
    Task<UserLeaderboardSummary> GetUserLeaderboardSummaryAsync(
        Guid userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes leaderboard cache.
    /// </summary>
    Task RefreshLeaderboardCacheAsync(
        string leaderboardType,
        Guid? puzzleId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates user rank after puzzle completion.
    /// </summary>
    Task UpdateUserRankAsync(
        Guid puzzleId,
        Guid userId,
        int score,
        CancellationToken cancellationToken = default);
}
