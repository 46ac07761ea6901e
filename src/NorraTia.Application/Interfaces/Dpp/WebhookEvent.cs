using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

#region Request/Response Models

/// <summary>
/// Request to validate a webhook subscription (challenge/verification).
/// </summary>
public class WebhookValidationRequest
{
    /// <summary>
    /// Challenge string for platform subscription verification.
    /// </summary>
    public string? Challenge { get; set; }

    /// <summary>
    /// Verify token to confirm webhook registration.
    /// </summary>
    public string? VerifyToken { get; set; }

    /// <summary>
    /// Mode parameter (e.g., "subscribe" for Facebook).
    /// </summary>
    public string? Mode { get; set; }

    /// <summary>
    /// Hub challenge (for Facebook Messenger).
    /// </summary>
    public string? HubChallenge { get; set; }

    /// <summary>
    /// Additional query parameters.
    /// </summary>
    public Dictionary<string, string> QueryParameters { get; set; } = new();
}

/// <summary>
/// Result of webhook subscription validation.
/// </summary>
public class WebhookValidationResult
{
    /// <summary>
    /// Whether validation succeeded.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// Challenge response to return (echo back for some platforms).
    /// </summary>
    public string? ChallengeResponse { get; set; }

    /// <summary>
    /// Error message if validation failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Challenge defaults to null for platforms that only need a yes or no; when present it is
    /// echoed back as ChallengeResponse so the handshake can return it unchanged.
    /// </summary>
    public static WebhookValidationResult Success(string? challenge = null) =>
        new() { IsValid = true, ChallengeResponse = challenge };

    /// <summary>
    /// Leaves ChallengeResponse null, so a failed handshake never echoes a challenge back to the
    /// platform.
    /// </summary>
    public static WebhookValidationResult Failed(string error) =>
        new() { IsValid = false, ErrorMessage = error };
}

/// <summary>
/// Result of processing a webhook event.
/// </summary>
public class WebhookProcessResult
{
    /// <summary>
    /// Whether processing succeeded.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// ID of the created event record.
    /// </summary>
    public Guid? EventId { get; set; }

    /// <summary>
    /// Event type that was processed.
    /// </summary>
    public string? EventType { get; set; }

    /// <summary>
    /// Number of items processed (for batch events).
    /// </summary>
    public int ProcessedCount { get; set; }

    /// <summary>
    /// Error message if processing failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Any additional processing details.
    /// </summary>
    public List<WebhookProcessedItem> ProcessedItems { get; set; } = new();

    /// <summary>
    /// Count defaults to 1 for single-item events; batch events pass the number of items handled,
    /// which fills ProcessedCount. ProcessedItems stays empty unless the caller fills it.
    /// </summary>
    public static WebhookProcessResult Succeeded(Guid eventId, string eventType, int count = 1) =>
        new() { Success = true, EventId = eventId, EventType = eventType, ProcessedCount = count };

    /// <summary>
    /// EventId and EventType stay null on failure, so callers must check Success before relying on
    /// them, and ProcessedCount is zero.
    /// </summary>
    public static WebhookProcessResult Failed(string error) =>
        new() { Success = false, ErrorMessage = error };
}

/// <summary>
/// Request to create a webhook subscription.
/// </summary>
public class WebhookSubscriptionRequest
{
    /// <summary>
    /// Callback URL for webhook delivery.
    /// </summary>
    public string? CallbackUrl { get; set; }

    /// <summary>
    /// Event types to subscribe to.
    /// </summary>
    public List<WebhookEventType> EventTypes { get; set; } = new();

    /// <summary>
    /// Verify token for webhook validation.
    /// </summary>
    public string? VerifyToken { get; set; }
}

/// <summary>
/// Webhook subscription record.
/// </summary>
public class WebhookSubscription
{
    /// <summary>
    /// Subscription ID.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Organization ID.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Platform this subscription is for.
    /// </summary>
    public DppPlatform Platform { get; set; }

    /// <summary>
    /// Callback URL.
    /// </summary>
    public string CallbackUrl { get; set; } = string.Empty;

    /// <summary>
    /// Subscribed event types.
    /// </summary>
    public List<WebhookEventType> EventTypes { get; set; } = new();

    /// <summary>
    /// Current status.
    /// </summary>
    public WebhookSubscriptionStatus Status { get; set; }

    /// <summary>
    /// When subscription was created.
    /// </summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Last event received.
    /// </summary>
    public DateTime? LastEventAt { get; set; }

    /// <summary>
    /// Total events received.
    /// </summary>
    public int EventCount { get; set; }
}

/// <summary>
/// Webhook event record.
/// </summary>
public class WebhookEvent
{
    /// <summary>
    /// Event ID.
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Organization this event belongs to.
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Platform source.
    /// </summary>
    public DppPlatform Platform { get; set; }

    /// <summary>
    /// Type of event.
    /// </summary>
    public WebhookEventType EventType { get; set; }

    /// <summary>
    /// Raw payload received.
    /// </summary>
    public string RawPayload { get; set; } = string.Empty;

    /// <summary>
    /// Processing status.
    /// </summary>
    public WebhookEventStatus Status { get; set; }

    /// <summary>
    /// When the event was received.
    /// </summary>
    public DateTime ReceivedAt { get; set; }

    /// <summary>
    /// When processing completed.
    /// </summary>
    public DateTime? ProcessedAt { get; set; }

    /// <summary>
    /// Error message if processing failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Number of times processing was attempted.
    /// </summary>
    public int RetryCount { get; set; }

    /// <summary>
    /// External event ID from the platform.
    /// </summary>
    public string? ExternalId { get; set; }

    /// <summary>
    /// Resource type from the event (e.g., "post", "message", "ticket").
    /// </summary>
    public string? ResourceType { get; set; }

    /// <summary>
    /// Resource ID from the event.
    /// </summary>
    public string? ResourceId { get; set; }
}

#endregion
