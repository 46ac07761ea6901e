using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for tracking puzzle completion streaks with grace period logic.
/// Implements Duolingo-style streak mechanics with wagering support.
/// </summary>
public interface IStreakTrackingService
{
    /// <summary>
    /// Gets or creates a streak record for a user
    /// </summary>
    Task<PuzzleStreak> GetOrCreateStreakAsync(
        System.Guid userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Records a daily puzzle completion and updates streak
    /// </summary>
    Task<StreakUpdateResult> RecordCompletionAsync(
        System.Guid userId,
        int pointsEarned,
        int completionTimeSeconds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a user's streak is at risk (close to grace period expiry)
    /// </summary>
    Task<bool> IsStreakAtRiskAsync(
        System.Guid userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all active streaks (for admin reporting)
    /// </summary>
    Task<List<PuzzleStreak>> GetActiveStreaksAsync(
        int minStreak = 1,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets streaks approaching grace period expiry
    /// </summary>
    Task<List<PuzzleStreak>> GetAtRiskStreaksAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes expired streaks (background job)
    /// </summary>
    Task<int> ProcessExpiredStreaksAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds streak freezes to a user (premium or earned)
    /// </summary>
    Task AddStreakFreezesAsync(
        System.Guid userId,
        int count,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets user's streak leaderboard position
    /// </summary>
    Task<List<StreakLeaderboardEntry>> GetStreakLeaderboardAsync(
        int limit = 100,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes wager resolutions for ended challenges (background job)
    /// </summary>
    Task<int> ProcessWagerResolutionsAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves wagers after a streak break or completion
    /// </summary>
    Task ResolveUserWagersAsync(
        System.Guid userId,
        bool streakBroken,
        CancellationToken cancellationToken = default);
}
