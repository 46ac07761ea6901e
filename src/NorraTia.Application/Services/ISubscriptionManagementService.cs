/*
 * Manages an organization's subscription: starting a free trial on the entity, creating checkout
 * and billing portal sessions returned as strings, updating status from Stripe customer and
 * subscription ids, and cancelling.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services;

public interface ISubscriptionManagementService
{
    Task<Organization> StartFreeTrialAsync(Organization organization, CancellationToken cancellationToken = default);

    /// <summary>
    /// targetTier and isYearly choose the plan, while successUrl and cancelUrl are the return
    /// addresses.
    /// </summary>
    Task<string> CreateCheckoutSessionAsync(Guid organizationId, SubscriptionTier targetTier, bool isYearly, string successUrl, string cancelUrl, CancellationToken cancellationToken = default);

    Task<string> CreateBillingPortalSessionAsync(Guid organizationId, string returnUrl, CancellationToken cancellationToken = default);

    Task UpdateSubscriptionStatusAsync(string stripeCustomerId, string subscriptionId, string status, SubscriptionTier? tier = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// cancelAtPeriodEnd defaults to true.
    /// </summary>
    Task CancelSubscriptionAsync(Guid organizationId, bool cancelAtPeriodEnd = true, CancellationToken cancellationToken = default);
}
