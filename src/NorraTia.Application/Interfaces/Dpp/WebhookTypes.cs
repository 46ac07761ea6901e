namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Webhook event types.
/// </summary>
public enum WebhookEventType
{
    /// <summary>
    /// Unknown = 0 is what an unset or zero-valued field reads as, which keeps unrecognised events
    /// apart from real ones.
    /// </summary>
    Unknown = 0,

    // Post events
    PostPublished = 10,
    PostUpdated = 11,
    PostDeleted = 12,
    PostEngagement = 13,

    // Comment events
    CommentReceived = 20,
    CommentReplied = 21,

    // Message events
    MessageReceived = 22,
    MessageRead = 23,

    // Mention events
    PageMention = 30,
    PageReview = 31,

    // Follower events
    FollowerAdded = 32,
    FollowerRemoved = 33,

    // Campaign events
    CampaignStatusChanged = 40,
    AdApproved = 41,
    AdRejected = 42,
    BudgetExhausted = 43,

    // Account events
    AccountConnected = 50,
    AccountDisconnected = 51,
    TokenExpiring = 52,
    PermissionsChanged = 53,

    // Insights
    InsightsUpdated = 60,
    ReportReady = 61,
}

/// <summary>
/// Webhook subscription status.
/// </summary>
public enum WebhookSubscriptionStatus
{
    /// <summary>
    /// Pending is value 0 and so the default for a new subscription whose status is never set.
    /// </summary>
    Pending,
    Active,
    Failed,
    Suspended,
    Expired,
}

/// <summary>
/// Status of a webhook event processing.
/// </summary>
public enum WebhookEventStatus
{
    /// <summary>
    /// Received is value 0 and so the default for an event whose status is never set.
    /// </summary>
    Received,
    Processing,
    Processed,
    Failed,
    Retrying,
    Skipped,
}
