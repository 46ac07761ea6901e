/*
 * Returns the achievements one user has completed but not yet acknowledged, newest unlock first.
 * The handler resolves the user from the query or, failing that, from the current user service. It
 * then runs a single database query that joins each user achievement to its achievement definition
 * and projects the pair into a flat DTO. Soft-deleted progress rows are excluded.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Achievements;

public class GetUnacknowledgedAchievementsQuery : IQuery<List<UnacknowledgedAchievementDto>>
{
    /// <summary>
    /// Optional. When null, the handler falls back to the signed-in user's id.
    /// </summary>
    public Guid? UserId { get; set; }
}

/// <summary>
/// Id is the user-achievement progress row, while AchievementId is the definition it unlocked. The
/// remaining fields are copied from one or the other.
/// </summary>
public class UnacknowledgedAchievementDto
{
    public Guid Id { get; set; }
    public Guid AchievementId { get; set; }
    public string AchievementCode { get; set; } = string.Empty;
    public string AchievementName { get; set; } = string.Empty;
    public string AchievementDescription { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public int PointsEarned { get; set; }
    public int RarityTier { get; set; }
    public DateTime UnlockedAt { get; set; }
    public string? BadgeIcon { get; set; }
}

public class GetUnacknowledgedAchievementsQueryHandler : IQueryHandler<GetUnacknowledgedAchievementsQuery, List<UnacknowledgedAchievementDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public GetUnacknowledgedAchievementsQueryHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<List<UnacknowledgedAchievementDto>> HandleAsync(
        GetUnacknowledgedAchievementsQuery query,
        CancellationToken cancellationToken)
    {
        // An explicit UserId takes priority over the current user. If the resolved id is an empty
        // Guid, the method returns an empty list without querying the database.
        var userId = query.UserId ?? _currentUserService.UserId;
        if (userId == Guid.Empty)
            return new List<UnacknowledgedAchievementDto>();

        // Get completed but unacknowledged achievements
        return await _context.UserAchievements
            .Include(ua => ua.Achievement)
            .Where(ua =>
                ua.UserId == userId &&
                ua.IsCompleted &&
                !ua.IsAcknowledged &&
                ua.DeletedAt == null)
            .OrderByDescending(ua => ua.UnlockedAt)
            .Select(ua => new UnacknowledgedAchievementDto
            {
                Id = ua.Id,
                AchievementId = ua.AchievementId,
                AchievementCode = ua.Achievement.Code,
                AchievementName = ua.Achievement.Name,
                AchievementDescription = ua.Achievement.Description,
                Category = ua.Achievement.Category,
                PointsEarned = ua.PointsEarned,
                RarityTier = ua.Achievement.RarityTier,
                UnlockedAt = ua.UnlockedAt,
                BadgeIcon = ua.Achievement.BadgeIcon
            })
            .ToListAsync(cancellationToken);
    }
}
