namespace NorraTia.Domain.Enums;

/// <summary>
/// Email campaign lifecycle status.
/// </summary>
public enum EmailCampaignStatus
{
    /// <summary>
    /// Draft is 0, so an unset campaign reads as a draft.
    /// </summary>
    Draft = 0,
    Scheduled = 1,
    Sending = 2,
    Sent = 3,
    Cancelled = 4
}

/// <summary>
/// Email campaign type/category.
/// </summary>
public enum EmailCampaignType
{
    /// <summary>
    /// Values are explicit, so changing a number changes what an already stored integer means.
    /// </summary>
    Announcement = 0,
    FeatureRelease = 1,
    Promotion = 2,
    ReEngagement = 3,
    Survey = 4,
    Newsletter = 5,
    Maintenance = 6,
    Event = 7
}

/// <summary>
/// Recipient delivery/engagement status per campaign recipient.
/// </summary>
public enum EmailRecipientStatus
{
    /// <summary>
    /// Pending is 0 for an unset recipient. Later values are not a strict progression: Bounced (5)
    /// sits above Clicked (4).
    /// </summary>
    Pending = 0,
    Sent = 1,
    Delivered = 2,
    Opened = 3,
    Clicked = 4,
    Bounced = 5,
    Unsubscribed = 6,
    SpamReported = 7,
    Failed = 8
}

/// <summary>
/// Segmentation criteria strategy for campaign audiences.
/// </summary>
public enum EmailSegmentCriteriaType
{
    AllUsers = 0,
    PlanTier = 1,
    FoundingMembers = 2,
    ActivityLevel = 3,
    RegistrationDate = 4,
    FeatureUsage = 5,
    OrganizationType = 6,
    CustomQuery = 7
}

/// <summary>
/// Email suppression reason (bounce, unsubscribe, spam complaint, or manual block).
/// </summary>
public enum EmailSuppressionReason
{
    /// <summary>
    /// HardBounce is 0, so an unset reason reads as a hard bounce.
    /// </summary>
    HardBounce = 0,
    SoftBounce = 1,
    Unsubscribed = 2,
    SpamComplaint = 3,
    ManualBlock = 4,
    InvalidEmail = 5,
    SoftBounceThresholdExceeded = 6,
    SpamReport = 7
}

/// <summary>
/// Content generation tone for AI-assisted email drafting.
/// </summary>
public enum EmailTone
{
    Professional = 0,
    Friendly = 1,
    Urgent = 2,
    Celebratory = 3,
    Informational = 4
}

/// <summary>
/// Activity level indicator for email campaign targeting (e.g., active within 30 days).
/// </summary>
public enum EmailActivityLevel
{
    /// <summary>
    /// Active30Days is 0, so an unset level targets the 30-day window.
    /// </summary>
    Active30Days = 0,
    Active60Days = 1,
    Inactive60Days = 2,
    Inactive90Days = 3,
    NeverLoggedIn = 4
}
