using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Service for handling webhook subscriptions and incoming webhook events from social media platforms.
/// </summary>
public interface IDppWebhookService
{
    /// <summary>
    /// Validates a webhook request from a platform.
    /// </summary>
    /// <param name="platform">Platform sending the webhook</param>
    /// <param name="request">Webhook validation request</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Validation result</returns>
    Task<WebhookValidationResult> ValidateWebhookAsync(DppPlatform platform, WebhookValidationRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Processes an incoming webhook payload from a social media platform.
    /// </summary>
    /// <param name="platform">Platform that sent the webhook</param>
    /// <param name="payload">Raw webhook payload</param>
    /// <param name="headers">HTTP headers from the webhook request</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Processing result</returns>
    Task<WebhookProcessResult> ProcessWebhookAsync(DppPlatform platform, string payload, Dictionary<string, string> headers, CancellationToken ct = default);
    
    /// <summary>
    /// Creates a new webhook subscription for an organization.
    /// </summary>
    /// <param name="organizationId">Organization to create subscription for</param>
    /// <param name="platform">Platform to subscribe to</param>
    /// <param name="request">Subscription configuration details</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Created webhook subscription entity</returns>
    Task<WebhookSubscription> SubscribeAsync(Guid organizationId, DppPlatform platform, WebhookSubscriptionRequest request, CancellationToken ct = default);
    
    /// <summary>
    /// Gets all webhook subscriptions for an organization.
    /// </summary>
    /// <param name="organizationId">Organization to get subscriptions for</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of webhook subscriptions</returns>
    Task<List<WebhookSubscription>> GetSubscriptionsAsync(Guid organizationId, CancellationToken ct = default);
    
    /// <summary>
    /// Removes a webhook subscription.
    /// </summary>
    /// <param name="subscriptionId">ID of subscription to remove</param>
    /// <param name="ct">Cancellation token</param>
    Task UnsubscribeAsync(Guid subscriptionId, CancellationToken ct = default);
    
    /// <summary>
    /// Gets recent webhook events for an organization.
    /// </summary>
    /// <param name="organizationId">Organization to get events for</param>
    /// <param name="count">Maximum number of events to return (default 50)</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>List of recent webhook events</returns>
    Task<List<WebhookEvent>> GetRecentEventsAsync(Guid organizationId, int count = 50, CancellationToken ct = default);
    
    /// <summary>
    /// Gets details of a specific webhook event by ID.
    /// </summary>
    /// <param name="eventId">ID of the webhook event to retrieve</param>
    /// <param name="ct">Cancellation token</param>
    /// <returns>Webhook event entity or null if not found</returns>
    Task<WebhookEvent?> GetEventAsync(Guid eventId, CancellationToken ct = default);
    
    /// <summary>
    /// Manually retries processing a webhook event.
    /// </summary>
    /// <param name="eventId">ID of the webhook event to retry</param>
    /// <param name="ct">Cancellation token</param>
    Task RetryEventAsync(Guid eventId, CancellationToken ct = default);
}
