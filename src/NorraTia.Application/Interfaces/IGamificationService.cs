using NorraTia.Application.DTOs;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for gamification features — achievements, streaks, and leaderboards.
/// </summary>
public interface IGamificationService
{
    /// <summary>
    /// Get leaderboard entries for an organization, ranked by XP within a period.
    /// </summary>
    Task<List<LeaderboardEntryDto>> GetLeaderboardAsync(
        Guid organizationId,
        LeaderboardPeriod period,
        int top,
        Guid? currentUserId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Check all achievement criteria for a user and award any newly earned achievements.
    /// </summary>
    Task CheckAndAwardAchievementsAsync(
        Guid userId,
        Guid organizationId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all achievements with their earned/unearned status for a user.
    /// </summary>
    Task<List<AchievementDto>> GetUserAchievementsAsync(
        Guid userId,
        Guid organizationId,
        CancellationToken cancellationToken = default);
}
