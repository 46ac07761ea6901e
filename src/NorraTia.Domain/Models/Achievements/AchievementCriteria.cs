/*
 * Achievement criteria form a small class hierarchy: an abstract base with a string discriminator
 * and sixteen subclasses, each adding at most one integer threshold. The types hold data only and
 * do no checking of their own. Three subclasses (perfect puzzle, all certification types, founding
 * member) add no field, so their type alone defines them.
 */
namespace NorraTia.Domain.Models.Achievements;

/// <summary>
/// Strongly-typed achievement criteria. Each subclass carries a `Type` discriminator plus the
/// threshold the achievement is checked against.
/// </summary>
public abstract class AchievementCriteria
{
    /// <summary>
    /// No subclass assigns this in its constructor, so it stays empty until a caller or a
    /// deserializer sets it, and nothing keeps it in step with the concrete subclass.
    /// </summary>
    public string Type { get; set; } = string.Empty;
}

public class SessionCountCriteria : AchievementCriteria
{
    public int Count { get; set; }
}

public class CurrentStreakCriteria : AchievementCriteria
{
    public int Days { get; set; }
}

public class TotalPointsCriteria : AchievementCriteria
{
    public int Points { get; set; }
}

public class DailyPuzzleCountCriteria : AchievementCriteria
{
    public int Count { get; set; }
}

public class DailyPuzzleRankCriteria : AchievementCriteria
{
    public int Rank { get; set; }
}

/// <summary>
/// Has no threshold, so the condition is a yes/no one that only its type identifies.
/// </summary>
public class DailyPuzzlePerfectCriteria : AchievementCriteria
{
}

public class CertificationCountCriteria : AchievementCriteria
{
    public int Count { get; set; }
}

public class CertificationAllTypesCriteria : AchievementCriteria
{
}

public class CertificationLevelCriteria : AchievementCriteria
{
    public int Level { get; set; }
}

public class FoundingMemberCriteria : AchievementCriteria
{
}

public class SocialShareCriteria : AchievementCriteria
{
    public int Count { get; set; }
}

public class NightOwlCriteria : AchievementCriteria
{
    public int Count { get; set; }
}

public class PhotoCountCriteria : AchievementCriteria
{
    public int Count { get; set; }
}

public class TelegraphPostCountCriteria : AchievementCriteria
{
    public int Count { get; set; }
}

/// <summary>
/// Percent is a plain int with no range check here, so values below 0 or above 100 are stored as
/// given.
/// </summary>
public class CollectionCompletenessCriteria : AchievementCriteria
{
    public int Percent { get; set; }
}

public class ArticleReadCountCriteria : AchievementCriteria
{
    public int Count { get; set; }
}
