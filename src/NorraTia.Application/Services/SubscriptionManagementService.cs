/*
 * Handles an organization's billing against Stripe and the EF Core database. Organizations are
 * loaded either by id or by their stored Stripe customer id, and a missing Stripe customer is
 * created and saved before checkout so the session can reference it. Checkout and billing portal
 * calls return a Stripe-hosted URL for the caller to redirect to. Webhook statuses are mapped onto
 * the organization's account status. Cancellation is sent to Stripe only, and the database changes
 * later through UpdateSubscriptionStatusAsync.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Configuration;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using Stripe;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Stripe.Checkout;
using StripeConfiguration = NorraTia.Application.Configuration.StripeConfiguration;

namespace NorraTia.Application.Services;

/// <summary>
/// Service for managing subscriptions, Stripe integration, and billing operations.
/// </summary>
public class SubscriptionManagementService : ISubscriptionManagementService
{
    /// <summary>
    /// Every organization change below is written through this context's SaveChangesAsync, so
    /// entities must be tracked by it for their updates to persist.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    /// <summary>
    /// Caches usage counts under a string key plus organization id; a null result from TryGet means
    /// a cache miss.
    /// </summary>
    private readonly ISubscriptionUsageCache _usageCache;
    private readonly StripeConfiguration _stripeConfig;
    private readonly ILogger<SubscriptionManagementService> _logger;

    public SubscriptionManagementService(
        IApplicationDbContext context,
        IStripeService stripeService,
        ISubscriptionUsageCache usageCache,
        IOptions<StripeConfiguration> stripeConfig,
        ILogger<SubscriptionManagementService> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _usageCache = usageCache;
        // Options are read once here, so configuration reloads after construction are not seen by
        // this instance.
        _stripeConfig = stripeConfig.Value;
        _logger = logger;
    }

    /// <summary>
    /// Start free trial for an organization (creates Stripe customer only, no subscription yet).
    /// </summary>
    public async Task<Organization> StartFreeTrialAsync(Organization organization, CancellationToken cancellationToken = default)
    {
        // Failures are logged with the organization id and rethrown with `throw;`, which keeps the
        // original stack trace for the caller.
        try
        {
            // Create Stripe customer (no subscription yet - they'll upgrade to paid tier later)
            var customerId = await _stripeService.CreateCustomerAsync(
                organization.BillingEmail ?? organization.Email,
                organization.Name,
                metadata: new Dictionary<string, string>
                {
                    ["organization_id"] = organization.Id.ToString(),
                    ["organization_type"] = organization.Type.ToString()
                },
                cancellationToken: cancellationToken);

            // Update organization with customer ID (trial already set in CreateOrganizationAsync)
            organization.SetStripeCustomerId(customerId);

            // The customer already exists in Stripe at this point, so if this save fails, the
            // exception propagates and the Stripe customer is left without a stored id.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Started free trial for organization {OrganizationId} with Stripe customer {CustomerId}",
                organization.Id, customerId);

            return organization;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start free trial for organization {OrganizationId}", organization.Id);
            throw;
        }
    }

    /// <summary>
    /// Create Stripe checkout session for subscription.
    /// </summary>
    public async Task<string> CreateCheckoutSessionAsync(
        Guid organizationId,
        SubscriptionTier targetTier,
        bool isYearly,
        string successUrl,
        string cancelUrl,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The filtered Include loads only subscriptions whose DeletedAt is null, so
            // soft-deleted rows never count as the existing trial or active subscription below.
            var organization = await _context.Organizations
                .Include(o => o.Subscriptions.Where(s => s.DeletedAt == null))
                .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken);

            if (organization == null)
            {
                throw new InvalidOperationException($"Organization {organizationId} not found");
            }

            // Ensure customer exists
            if (string.IsNullOrEmpty(organization.StripeCustomerId))
            {
                // This uses the same email fallback and metadata as StartFreeTrialAsync. It is
                // saved at once, so the customer id is kept even if price lookup or session
                // creation fails afterwards.
                var customerId = await _stripeService.CreateCustomerAsync(
                    organization.BillingEmail ?? organization.Email,
                    organization.Name,
                    metadata: new Dictionary<string, string>
                    {
                        ["organization_id"] = organization.Id.ToString(),
                        ["organization_type"] = organization.Type.ToString()
                    },
                    cancellationToken: cancellationToken);

                organization.SetStripeCustomerId(customerId);
                await _context.SaveChangesAsync(cancellationToken);
            }

            // Get price ID from configuration
            var priceId = GetPriceId(targetTier, isYearly);

            // Check if there's an existing subscription (trial)
            var existingSubscription = organization.Subscriptions
                .FirstOrDefault(s => s.Status == SubscriptionStatus.Active ||
                                    s.Status == SubscriptionStatus.Trial);

            // The options allow card payments only, run in subscription mode and contain one line
            // item. Metadata repeats the organization id, tier and yearly flag as strings, and
            // bool.ToString() yields "True" or "False".
            var sessionOptions = new Stripe.Checkout.SessionCreateOptions
            {
                Customer = organization.StripeCustomerId,
                AllowedPaymentMethodTypes = new List<string> { "card" },
                Mode = "subscription",
                LineItems = new List<Stripe.Checkout.SessionLineItemOptions>
                {
                    new()
                    {
                        // priceId was resolved before the session was built, so an unknown tier or
                        // unconfigured product throws before Stripe is called.
                        Price = priceId,
                        Quantity = 1
                    }
                },
                SuccessUrl = successUrl,
                CancelUrl = cancelUrl,
                Metadata = new Dictionary<string, string>
                {
                    ["organization_id"] = organizationId.ToString(),
                    ["target_tier"] = targetTier.ToString(),
                    ["is_yearly"] = isYearly.ToString()
                }
            };

            // If in trial, preserve trial end date
            if (existingSubscription is { Status: SubscriptionStatus.Trial, TrialEndDate: not null })
            {
                // This applies only when the first Active-or-Trial subscription found is a Trial
                // with a date. For example, a trial ending in ten days makes Stripe keep the new
                // subscription trialing until that same moment. If an Active row comes first, no
                // trial end is sent.
                sessionOptions.SubscriptionData = new Stripe.Checkout.SessionSubscriptionDataOptions
                {
                    TrialEnd = existingSubscription.TrialEndDate
                };
            }

            // A SessionService built without a client uses the Stripe library's global settings,
            // not IStripeService.
            var sessionService = new Stripe.Checkout.SessionService();
            var session = await sessionService.CreateAsync(sessionOptions, null, cancellationToken);

            _logger.LogInformation(
                "Created checkout session {SessionId} for organization {OrganizationId} upgrading to {Tier}",
                session.Id, organizationId, targetTier);

            // The caller redirects the user to this hosted checkout URL; the subscription itself
            // is created by Stripe after payment.
            return session.Url;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create checkout session for organization {OrganizationId}", organizationId);
            throw;
        }
    }

    /// <summary>
    /// This is a cache-aside count. On a miss it counts the organization's rolling stock in the
    /// database and stores the result for two minutes. The returned value can therefore be up to
    /// two minutes stale.
    /// </summary>
    private async Task<int> GetRollingStockCountCachedAsync(Guid organizationId, CancellationToken ct)
    {
        var cached = _usageCache.TryGet("rollingstock.count", organizationId);
        // The null check, not a zero check, decides a miss, so a cached count of 0 is returned
        // without querying.
        if (cached != null) return cached.Value;

        var count = await _context.RollingStocks
            .Where(r => r.OrganizationId == organizationId)
            .CountAsync(ct);

        // The key string must match the one used in TryGet above, or every call would miss.
        _usageCache.Set(
            "rollingstock.count",
            organizationId,
            count,
            TimeSpan.FromMinutes(2) // small TTL
        );

        return count;
    }

    /// <summary>
    /// Create portal session for customer to manage subscription.
    /// </summary>
    public async Task<string> CreateBillingPortalSessionAsync(
        Guid organizationId,
        string returnUrl,
        CancellationToken cancellationToken = default)
    {
        // No subscriptions are included, because only the customer id is needed here.
        var organization = await _context.Organizations
            .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken);

        if (organization == null)
        {
            throw new InvalidOperationException($"Organization {organizationId} not found");
        }

        // Unlike checkout, this method does not create a missing customer; it fails instead.
        if (string.IsNullOrEmpty(organization.StripeCustomerId))
        {
            throw new InvalidOperationException($"Organization {organizationId} has no Stripe customer");
        }

        var sessionService = new Stripe.BillingPortal.SessionService();
        // A null returnUrl falls back to the configured billing portal return URL.
        var sessionOptions = new Stripe.BillingPortal.SessionCreateOptions
        {
            Customer = organization.StripeCustomerId,
            ReturnUrl = returnUrl ?? _stripeConfig.BillingPortal.ReturnUrl
        };

        var session = await sessionService.CreateAsync(sessionOptions, null, cancellationToken);

        _logger.LogInformation("Created billing portal session for organization {OrganizationId}", organizationId);

        return session.Url;
    }

    /// <summary>
    /// Update subscription status from Stripe webhook event.
    /// </summary>
    public async Task UpdateSubscriptionStatusAsync(
        string stripeCustomerId,
        string subscriptionId,
        string status,
        SubscriptionTier? tier = null,
        CancellationToken cancellationToken = default)
    {
        // The match is by Stripe customer id. An unknown customer is only logged as a warning and
        // the method returns without throwing, so webhook processing is not failed by it.
        var organization = await _context.Organizations
            .FirstOrDefaultAsync(o => o.StripeCustomerId == stripeCustomerId, cancellationToken);

        if (organization == null)
        {
            _logger.LogWarning("Organization not found for Stripe customer {CustomerId}", stripeCustomerId);
            return;
        }

        // Map Stripe status to our status
        var accountStatus = status switch
        {
            "trialing" => AccountStatus.Trial,
            "active" => AccountStatus.Active,
            "past_due" => AccountStatus.Suspended,
            "canceled" => AccountStatus.Cancelled,
            "unpaid" => AccountStatus.Suspended,
            _ => AccountStatus.Active
        };

        // Both past_due and unpaid map to Suspended. Any status not listed, such as "incomplete",
        // falls through to Active.
        organization.UpdateAccountStatus(accountStatus);

        // Note: The webhook handler will update subscription fields
        await _context.SaveChangesAsync(cancellationToken);

        // The raw Stripe status string is logged, not the mapped AccountStatus.
        _logger.LogInformation(
            "Updated subscription status for organization {OrganizationId} to {Status}",
            organization.Id, status);
    }

    /// <summary>
    /// Cancel subscription - persists to Stripe immediately.
    /// Call UpdateSubscriptionStatusAsync() to update DB after Stripe confirms cancellation.
    /// </summary>
    public async Task CancelSubscriptionAsync(Guid organizationId, bool cancelAtPeriodEnd = true, CancellationToken cancellationToken = default)
    {
        // Nothing is written to the database here; the local state changes only when a later
        // status update arrives.
        var organization = await _context.Organizations
            .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken);

        if (organization == null)
        {
            throw new InvalidOperationException($"Organization {organizationId} not found");
        }

        if (string.IsNullOrEmpty(organization.StripeCustomerId))
        {
            throw new InvalidOperationException($"Organization {organizationId} has no Stripe customer");
        }

        // Get customer's subscriptions from Stripe
        var subscriptionService = new SubscriptionService();

        // Only subscriptions with status "active" are requested, so a subscription that is still
        // "trialing" in Stripe is not found and nothing is cancelled.
        var subscriptions = await subscriptionService.ListAsync(
            new SubscriptionListOptions
            {
                Customer = organization.StripeCustomerId,
                Status = "active"
            },
            null,
            cancellationToken);

        // At most one subscription is cancelled. When none is found the method returns quietly,
        // with no log entry and no error.
        var activeSubscription = subscriptions.FirstOrDefault();

        if (activeSubscription != null)
        {
            // With true, the subscription stays active until its current period ends. With false,
            // Stripe cancels it now.
            if (cancelAtPeriodEnd)
            {
                // Cancel at period end
                await subscriptionService.UpdateAsync(
                    activeSubscription.Id,
                    new SubscriptionUpdateOptions { CancelAtPeriodEnd = true },
                    null,
                    cancellationToken);
            }
            else
            {
                // Cancel immediately
                await subscriptionService.CancelAsync(activeSubscription.Id, cancellationToken: cancellationToken);
            }

            _logger.LogInformation(
                "Cancelled subscription {SubscriptionId} for organization {OrganizationId}",
                activeSubscription.Id, organizationId);
        }
    }

    /// <summary>
    /// Maps the tier to a product key, looks that key up in the configured products and returns the
    /// yearly or monthly price id. For example, Pro with isYearly true returns
    /// Products["Pro"].YearlyPriceId. Tiers outside the four listed throw ArgumentException, and a
    /// missing product entry throws InvalidOperationException.
    /// </summary>
    private string GetPriceId(SubscriptionTier tier, bool isYearly)
    {
        var productName = tier switch
        {
            SubscriptionTier.Basic => "Basic",
            SubscriptionTier.Pro => "Pro",
            SubscriptionTier.Club => "Club",
            SubscriptionTier.Museum => "Museum",
            _ => throw new ArgumentException($"Invalid tier: {tier}")
        };

        if (!_stripeConfig.Products.TryGetValue(productName, out var product))
        {
            throw new InvalidOperationException($"Stripe product not configured for tier: {productName}");
        }

        return isYearly ? product.YearlyPriceId : product.MonthlyPriceId;
    }
}
