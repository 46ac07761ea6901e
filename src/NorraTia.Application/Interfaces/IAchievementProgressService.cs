using NorraTia.Domain.Models.Achievements;

namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Service for tracking and calculating user progress against achievement criteria
    /// </summary>
    public interface IAchievementProgressService
    {
        /// <summary>
        /// Check all achievements for a user and unlock any that have been earned
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>List of newly unlocked achievements</returns>
        Task<List<AchievementProgressResult>> CheckAllAchievementsAsync(
            Guid userId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Check specific achievements for a user
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="achievementCodes">List of achievement codes to check</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>List of newly unlocked achievements</returns>
        Task<List<AchievementProgressResult>> CheckAchievementsAsync(
            Guid userId,
            List<string> achievementCodes,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Get user's current stats for achievement calculations
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <returns>User achievement stats</returns>
        Task<UserAchievementStats> GetUserStatsAsync(
            Guid userId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Calculate progress percentage for specific criteria
        /// </summary>
        /// <param name="criteria">Achievement criteria</param>
        /// <param name="stats">User stats</param>
        /// <returns>Progress percentage (0-100)</returns>
        int CalculateProgress(AchievementCriteria criteria, UserAchievementStats stats);

        /// <summary>
        /// Check if user has met achievement criteria
        /// </summary>
        /// <param name="criteria">Achievement criteria</param>
        /// <param name="stats">User stats</param>
        /// <returns>True if criteria is met</returns>
        bool IsCriteriaMet(AchievementCriteria criteria, UserAchievementStats stats);
    }
}
