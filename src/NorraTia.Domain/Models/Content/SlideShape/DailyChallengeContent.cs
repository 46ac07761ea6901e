using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content.SlideShape;

/// <summary>
/// The daily-challenge content shape. A daily-challenge content file is a time-limited prompt:
/// an optional intro slide, a constraints object used to pick today's prompt
/// (era / year / railroad / locomotive / consist), an ordered list of objectives, rewards keyed
/// by tier, an optional hint, and a leaderboard mode declaration (scoped + rolling).
///
/// The slide / option / block leaves are shared with TutorialContent.
/// </summary>
public sealed class DailyChallengeContent : ContentBody
{
    [JsonPropertyName("intro")] public Slide? Intro { get; init; }
    [JsonPropertyName("constraints")] public DailyChallengeConstraints? Constraints { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a file that omits "objectives" deserializes to zero objectives
    /// rather than null.
    /// </summary>
    [JsonPropertyName("objectives")] public IReadOnlyList<DailyChallengeObjective> Objectives { get; init; } = Array.Empty<DailyChallengeObjective>();
    /// <summary>
    /// Keys are free-form tier names; nothing here ties them to an objective's RewardTier, so a
    /// lookup by tier can miss.
    /// </summary>
    [JsonPropertyName("rewards")] public IReadOnlyDictionary<string, DailyChallengeReward> Rewards { get; init; } = new Dictionary<string, DailyChallengeReward>();
    /// <summary>
    /// When absent, no hint is offered; when present, Trigger defaults to an empty condition rather
    /// than null.
    /// </summary>
    [JsonPropertyName("caseyHint")] public DailyChallengeCaseyHint? CaseyHint { get; init; }
    [JsonPropertyName("leaderboard")] public DailyChallengeLeaderboard? Leaderboard { get; init; }
}

/// <summary>
/// Every field is optional; a null field places no constraint on which prompt is picked.
/// </summary>
public sealed class DailyChallengeConstraints
{
    [JsonPropertyName("era")] public string? Era { get; init; }
    [JsonPropertyName("year")] public int? Year { get; init; }
    [JsonPropertyName("railroad")] public string? Railroad { get; init; }
    [JsonPropertyName("locomotive")] public string? Locomotive { get; init; }
    [JsonPropertyName("consist")] public string? Consist { get; init; }
}

public sealed class DailyChallengeObjective
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("description")] public string Description { get; init; } = string.Empty;
    /// <summary>
    /// Null when the objective names no tier.
    /// </summary>
    [JsonPropertyName("rewardTier")] public DailyChallengeRewardTier? RewardTier { get; init; }
}

public sealed class DailyChallengeReward
{
    [JsonPropertyName("xp")] public int? Xp { get; init; }
    [JsonPropertyName("achievementId")] public string? AchievementId { get; init; }
}

public sealed class DailyChallengeCaseyHint
{
    /// <summary>
    /// Defaults to an empty ContentCondition so Trigger is never null after deserialization.
    /// </summary>
    [JsonPropertyName("trigger")] public ContentCondition Trigger { get; init; } = new();
    [JsonPropertyName("narrative")] public string? Narrative { get; init; }
}

public sealed class DailyChallengeLeaderboard
{
    [JsonPropertyName("scoped")] public DailyChallengeLeaderboardScope? Scoped { get; init; }
    [JsonPropertyName("rolling")] public string? Rolling { get; init; }
}
