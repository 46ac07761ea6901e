namespace NorraTia.Domain.Models.Achievements;

/// <summary>
/// The in-memory aggregate of a user's counters that achievement criteria are checked against.
/// </summary>
public class UserAchievementStats
{
    public Guid UserId { get; set; }
    public int SessionCount { get; set; }
    public int CurrentStreak { get; set; }
    public int TotalPoints { get; set; }
    public int DailyPuzzleCount { get; set; }
    /// <summary>
    /// Defaults to 0 when no rank has been recorded.
    /// </summary>
    public int BestDailyPuzzleRank { get; set; }
    public bool HasPerfectPuzzle { get; set; }
    public int CertificationCount { get; set; }
    public bool HasAllCertificationTypes { get; set; }
    public int MaxCertificationLevel { get; set; }
    public bool IsFoundingMember { get; set; }
    public int SocialShareCount { get; set; }
    public int NightOwlActionCount { get; set; }
    public int PhotoCount { get; set; }
    public int TelegraphPostCount { get; set; }
    /// <summary>
    /// A percentage stored as an int, such as 75 for three quarters.
    /// </summary>
    public int CollectionCompletenessPercent { get; set; }
    public int ArticleReadCount { get; set; }
}

/// <summary>
/// The result for one achievement: unlock state, progress and points earned.
/// </summary>
public class AchievementProgressResult
{
    public Guid AchievementId { get; set; }
    public string AchievementCode { get; set; } = string.Empty;
    /// <summary>
    /// Progress is held as an int; its scale is not fixed here.
    /// </summary>
    public int Progress { get; set; }
    public bool IsUnlocked { get; set; }
    /// <summary>
    /// Set only for the evaluation that performed the unlock, as distinct from IsUnlocked.
    /// </summary>
    public bool WasJustUnlocked { get; set; }
    public int PointsEarned { get; set; }
    public string? UnlockContext { get; set; }
}
