/*
 * Hold the results of streak tracking, a user's current streak state, training XP totals by
 * source, and details of an awarded achievement as mutable property bags with no logic of their
 * own, so whatever fills them sets every value.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Result of streak tracking update.
/// </summary>
public class StreakResult
{
    public int CurrentStreak { get; set; }
    public int LongestStreak { get; set; }
    public bool StreakExtended { get; set; }
    public bool StreakBroken { get; set; }
    public int BonusXpAwarded { get; set; }
    public bool SevenDayMilestone { get; set; }
    /// <summary>
    /// Nullable, so it can stay unset, unlike the non-nullable counters that default to zero.
    /// </summary>
    public DateTime? LastActivityDate { get; set; }
}

/// <summary>
/// Current streak information for a user.
/// </summary>
public class StreakInfo
{
    public int CurrentStreak { get; set; }
    public int LongestStreak { get; set; }
    public DateTime? LastActivityDate { get; set; }
    public bool IsActiveToday { get; set; }
    public int DaysUntilStreakBreaks { get; set; }
    public int DaysUntilNextMilestone { get; set; }
}

/// <summary>
/// Training XP breakdown by source.
/// </summary>
public class TrainingXpSummary
{
    public int TotalTrainingXp { get; set; }
    public int ModuleXp { get; set; }
    public int ExamXp { get; set; }
    public int CertificationXp { get; set; }
    public int StreakBonusXp { get; set; }
    public int AchievementXp { get; set; }
    public int ModulesCompleted { get; set; }
    public int ExamsPassed { get; set; }
    public int CertificationsEarned { get; set; }
    public int CurrentStreak { get; set; }
}

/// <summary>
/// An achievement that was awarded.
/// </summary>
public class AwardedAchievement
{
    /// <summary>
    /// Every string here starts as empty rather than null until assigned.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Rarity { get; set; } = string.Empty;
    public int XpAwarded { get; set; }
    /// <summary>
    /// The only nullable string in this class.
    /// </summary>
    public string? IconUrl { get; set; }
    /// <summary>
    /// Holds DateTime.MinValue until assigned.
    /// </summary>
    public DateTime AwardedAt { get; set; }
    /// <summary>
    /// Holds Guid.Empty until assigned.
    /// </summary>
    public Guid AchievementId { get; set; }
}
