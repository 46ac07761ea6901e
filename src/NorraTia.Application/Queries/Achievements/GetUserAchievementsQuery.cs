/*
 * Builds a user's view of the achievement catalogue by merging every active, undeleted achievement
 * definition with that user's progress row, if one exists. The definitions (optionally narrowed to
 * one category), the user's progress rows and the total user count are loaded in three separate
 * database queries. They are then joined in memory by AchievementId. Filtering on completion,
 * acknowledgement and secrecy happens afterwards, on the in-memory list.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.Achievements;

public class GetUserAchievementsQuery : IQuery<List<AchievementDto>>
{
    public Guid? UserId { get; set; }
    public string? Category { get; set; }
    public bool OnlyCompleted { get; set; }
    /// <summary>
    /// Implies unlocked, so setting it together with OnlyCompleted narrows the result no further.
    /// </summary>
    public bool OnlyUnacknowledged { get; set; }
}

public class GetUserAchievementsQueryHandler : IQueryHandler<GetUserAchievementsQuery, List<AchievementDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetUserAchievementsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<List<AchievementDto>> HandleAsync(
        GetUserAchievementsQuery query,
        CancellationToken cancellationToken = default)
    {
        // An explicit UserId wins over the current user. An empty Guid returns an empty list
        // before any database call.
        var userId = query.UserId ?? _currentUserService.UserId;
        if (userId == Guid.Empty)
            return new List<AchievementDto>();

        // Get all active achievements
        var achievementsQuery = _context.Achievements
            .Where(a => a.IsActive && a.DeletedAt == null);

        // A blank or whitespace Category means no category filter. Any other value must match
        // exactly.
        if (!string.IsNullOrWhiteSpace(query.Category))
        {
            achievementsQuery = achievementsQuery.Where(a => a.Category == query.Category);
        }

        var achievements = await achievementsQuery
            .OrderBy(a => a.Category)
            .ThenBy(a => a.DisplayOrder)
            .ToListAsync(cancellationToken);

        // Get user's achievement progress
        var userAchievements = await _context.UserAchievements
            .Where(ua => ua.UserId == userId && ua.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Assumes the user has at most one undeleted progress row per achievement, because
        // ToDictionary throws on a duplicate key.
        var userAchievementDict = userAchievements.ToDictionary(ua => ua.AchievementId);

        // Get total users for unlock rate calculation
        var totalUsers = await _context.Users.CountAsync(cancellationToken);

        // Build result list
        var result = achievements.Select(a =>
        {
            // Achievements the user has never started get null here. Their DTO therefore shows
            // locked, zero progress, no unlock date and no points earned.
            var userAchievement = userAchievementDict.GetValueOrDefault(a.Id);

            return new AchievementDto
            {
                Id = a.Id,
                Code = a.Code,
                Name = a.Name,
                Description = a.Description,
                Category = a.Category,
                BadgeIcon = a.BadgeIcon,
                PointsReward = a.PointsReward,
                IsSecret = a.IsSecret,
                DisplayOrder = a.DisplayOrder,
                TotalUnlocks = a.TotalUnlocks,
                RarityTier = a.RarityTier,
                UnlockRate = a.GetUnlockRate(totalUsers),

                // User progress fields
                IsUnlocked = userAchievement?.IsCompleted ?? false,
                UnlockedAt = userAchievement?.UnlockedAt,
                Progress = userAchievement?.Progress ?? 0,
                PointsEarned = userAchievement?.PointsEarned,
                IsAcknowledged = userAchievement?.IsAcknowledged ?? false
            };
        }).ToList();

        // Apply filters
        if (query.OnlyCompleted)
        {
            result = result.Where(a => a.IsUnlocked).ToList();
        }

        if (query.OnlyUnacknowledged)
        {
            result = result.Where(a => a.IsUnlocked && !a.IsAcknowledged).ToList();
        }

        // Filter out secret achievements that haven't been unlocked
        result = result.Where(a => !a.IsSecret || a.IsUnlocked).ToList();

        // Order follows the definitions: Category, then DisplayOrder. Locked secret achievements
        // were removed just above, whichever other filters were set.
        return result;
    }
}
