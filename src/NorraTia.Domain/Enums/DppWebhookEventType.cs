namespace NorraTia.Domain.Enums;

/// <summary>
/// Known webhook event types received from external DPP providers.
/// </summary>
public enum DppWebhookEventType
{
    /// <summary>Unknown or unmapped event type.</summary>
    Unknown = 0,

    /// <summary>Campaign status has changed in the external platform.</summary>
    CampaignStatusChanged = 1,

    /// <summary>Post engagement metrics have been updated.</summary>
    PostEngagement = 2,

    /// <summary>A conversion event has been attributed to a campaign.</summary>
    Conversion = 3,

    /// <summary>A budget threshold alert has been triggered.</summary>
    BudgetAlert = 4,

    /// <summary>An OAuth token has been revoked by the platform.</summary>
    TokenRevoked = 5,

    /// <summary>A content policy violation has been detected.</summary>
    PolicyViolation = 6,

    /// <summary>An AI generation task has completed server-side processing asynchronously.</summary>
    GenerationComplete = 7,

    /// <summary>An email has been delivered to the recipient mailbox.</summary>
    EmailDelivered = 8,

    /// <summary>An email has been opened by the recipient.</summary>
    EmailOpened = 9,

    /// <summary>A link within an email has been clicked by the recipient.</summary>
    EmailClicked = 10,

    /// <summary>An email has bounced (hard or soft).</summary>
    EmailBounced = 11,

    /// <summary>A recipient has unsubscribed from emails.</summary>
    EmailUnsubscribed = 12,

    /// <summary>An incoming direct message is available in the social inbox.</summary>
    DirectMessage = 13,

    /// <summary>A new comment on a managed post is available in the social inbox.</summary>
    Comment = 14,

    /// <summary>An account or content has been mentioned in a new message.</summary>
    Mention = 15,

    /// <summary>An account has followed the managed business profile.</summary>
    Follow = 16,

    /// <summary>An account has unfollowed the managed business profile.</summary>
    Unfollow = 17,

    /// <summary>An item of content has been liked.</summary>
    Like = 18,

    /// <summary>An item of content has been shared.</summary>
    Share = 19,

    /// <summary>An inbox conversation thread has been read by the customer.</summary>
    MessageRead = 20,

    /// <summary>A customer has started, or stopped, typing a message.</summary>
    Typing = 21
}
