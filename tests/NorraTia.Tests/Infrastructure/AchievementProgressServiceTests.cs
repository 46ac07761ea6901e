/*
 * Builds AchievementProgressService over an empty in-memory database and checks that a daily
 * puzzle rank criterion is not met by a user who has no stats.
 */
using NorraTia.Domain.Models.Achievements;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Achievement criteria checked against a user's stats (TenantDbContext on EF InMemory).
/// </summary>
public class AchievementProgressServiceTests
{
    [Fact]
    public async Task A_user_with_no_ranked_daily_puzzle_does_not_meet_a_rank_achievement()
    {
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        var service = new AchievementProgressService(context);

        // A random user on an empty database, so the stats hold no ranked daily puzzle.
        var stats = await service.GetUserStatsAsync(Guid.NewGuid());

        // With no rank at all, the rank-10 criterion is reported as not met.
        Assert.False(service.IsCriteriaMet(new DailyPuzzleRankCriteria { Type = "daily_puzzle_rank", Rank = 10 }, stats));
    }
}
