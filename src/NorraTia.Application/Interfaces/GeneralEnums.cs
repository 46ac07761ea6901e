namespace NorraTia.Application.Interfaces;

/// <summary>
/// Unit system for measurements.
/// </summary>
public enum MeasurementSystem
{
    /// <summary>
    /// Imperial (0) is the default.
    /// </summary>
    Imperial,
    Metric,
}

/// <summary>
/// Outcome of a merge request.
/// </summary>
public enum MergeOutcomeStatus
{
    /// <summary>
    /// Merged means applied now; QueuedForReview means not yet applied.
    /// </summary>
    Merged,
    QueuedForReview,
}

/// <summary>
/// Recommended moderation action.
/// </summary>
public enum ModerationActionRecommendation
{
    /// <summary>
    /// Allow (0) is the default recommendation.
    /// </summary>
    Allow,
    Filter,
    Block,
    RequireReview,
    WarnUser,
    BanUser,
}

/// <summary>
/// Category of a remembered player fact.
/// </summary>
public enum PlayerFactCategory
{
    Preference,
    Skill,
    Relationship,
    History,
    Nickname,
    Reputation,
    Achievement,
}

/// <summary>
/// Source of reference data.
/// </summary>
public enum ReferenceSource
{
    PrototypeEquipment,
    MasterProductCatalog,
    CommunityProductCatalog,
}

/// <summary>
/// Category of a web site.
/// </summary>
public enum SiteCategory
{
    Retailer,
    Manufacturer,
    Marketplace,
    Auction,
    Museum,
}

/// <summary>
/// Intervention applied when a learner is struggling.
/// </summary>
public enum StruggleInterventionType
{
    /// <summary>
    /// None (0) means no intervention.
    /// </summary>
    None,
    Encouragement,
    TriggerConductorCarl,
    ReviewBasics,
    TopicChange,
    ReduceDifficulty,
    SuggestBreak,
}
