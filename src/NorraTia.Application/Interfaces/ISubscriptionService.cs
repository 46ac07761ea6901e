using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing subscriptions and their features
/// </summary>
public interface ISubscriptionService
{
    /// <summary>
    /// Get the active subscription for an organization
    /// </summary>
    Task<OrganizationSubscription?> GetActiveSubscriptionAsync(Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Create a new subscription for an organization
    /// </summary>
    Task<OrganizationSubscription> CreateSubscriptionAsync(
        Guid organizationId,
        Guid planId,
        string stripeSubscriptionId,
        DateTime expiresAt,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancel a subscription
    /// </summary>
    Task<bool> CancelSubscriptionAsync(Guid organizationId, bool immediately = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update subscription to a new plan
    /// </summary>
    Task<bool> UpdateSubscriptionAsync(Guid organizationId, Guid newPlanId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get plan features for an organization
    /// </summary>
    Task<SubscriptionPlanFeatures> GetPlanFeaturesAsync(Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if an organization can add more inventory items
    /// </summary>
    Task<bool> CanAddMoreItemsAsync(Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if an organization can add more photos to an item
    /// </summary>
    Task<bool> CanAddMorePhotosAsync(Guid organizationId, Guid rollingStockId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if an organization can use vision analysis
    /// </summary>
    Task<bool> CanUseVisionAnalysisAsync(Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get current usage stats for an organization
    /// </summary>
    Task<SubscriptionUsage> GetUsageAsync(Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Process Stripe webhook events
    /// </summary>
    Task ProcessStripeWebhookAsync(string json, string signature, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send gift notification email
    /// </summary>
    Task SendGiftNotificationAsync(Guid giftSubscriptionId, CancellationToken cancellationToken = default);
}
