/*
 * A user's progress as a telegraph operator: running activity totals, the current rank and when it
 * was reached, achievements and streaks. AchievementDto describes one earned achievement.
 */
namespace NorraTia.Application.DTOs.Social;

/// <summary>
/// A user's telegraph operator rank, counters and achievements.
/// </summary>
public class TelegraphOperatorProgressDto
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public int TotalWiresSent { get; set; }
    public int TotalSignalsGiven { get; set; }
    public int TotalSignalsReceived { get; set; }
    public int TotalPlatformTalkPosts { get; set; }
    public int TotalRoutes { get; set; }
    public int TotalConnections { get; set; }
    public string OperatorRank { get; set; } = string.Empty;
    public DateTime? RankAchievedAt { get; set; }
    /// <summary>
    /// NextRankAt is nullable, so a progress record may carry no next threshold.
    /// </summary>
    public int? NextRankAt { get; set; }
    public List<AchievementDto> Achievements { get; set; } = new();
    /// <summary>
    /// CurrentStreak and LongestStreak are independent ints; this class does not keep LongestStreak
    /// at or above CurrentStreak.
    /// </summary>
    public int CurrentStreak { get; set; }
    public int LongestStreak { get; set; }
    public DateTime? LastActiveDate { get; set; }
    public string PublicId { get; set; } = string.Empty;
}

/// <summary>
/// A telegraph operator achievement, identified by its key (e.g. "73_club").
/// </summary>
public class AchievementDto
{
    /// <summary>
    /// Id is a string key, unlike the Guid identifiers used elsewhere in these types.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? IconUrl { get; set; }
    public DateTime AchievedAt { get; set; }
}
