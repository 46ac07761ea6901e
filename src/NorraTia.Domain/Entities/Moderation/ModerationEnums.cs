/*
 * Enumerates appeal decisions, priorities and statuses, reputation tiers and suspension scopes and
 * types, each numbered by declaration order from 0.
 */
namespace NorraTia.Domain.Entities.Moderation
{
    public enum AppealDecision
    {
        Upheld,
        Reduced,
        Reversed,
        PartiallyApproved,
        ReversedFull,
        ReducedPenalty,
        PolicyModification
    }

    public enum AppealPriority
    {
        Standard,
        High,
        Urgent
    }

    public enum AppealStatus
    {
        Pending,
        UnderReview,
        Approved,
        Denied,
        Escalated,
        Submitted
    }

    /// <summary>
    /// Neutral, declared last, is 5 and sits numerically above Restricted (4), so number order does
    /// not follow the tier list.
    /// </summary>
    public enum ReputationTier
    {
        Exemplary,
        Good,
        Fair,
        Poor,
        Restricted,
        Neutral
    }

    public enum SuspensionScope
    {
        AllFeatures,
        Chat,
        Marketplace,
        GamePlay,
        Social,
        Global,
        Full
    }

    public enum SuspensionType
    {
        ChatMute,
        FeatureBan,
        TempBan,
        PermanentBan,
        ShadowBan,
        Manual
    }
}
