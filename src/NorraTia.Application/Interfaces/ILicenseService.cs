using NorraTia.Domain.Enums;
using NorraTia.Domain.Events;
using NorraTia.Domain.ValueObjects;
using NorraTia.Application.Queries.Licensing;

namespace NorraTia.Application.Interfaces;

public interface ILicenseService
{
    /// <summary>
    /// Organization-scoped checks; the subscription calls below take the current user instead of an
    /// id.
    /// </summary>
    Task<LicenseValidationResult> ValidateLicenseAsync(Guid organizationId);
    Task<bool> IsFeatureEnabledAsync(Guid organizationId, FeatureFlags flag);
    Task<PlanFeatures?> GetPlanLimitsAsync(Guid organizationId);

    // Subscription lifecycle
    Task<Guid?> GetOrganizationIdForCurrentUserAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns null when no checkout session could be created, so callers must handle absence.
    /// </summary>
    Task<CheckoutSessionResult?> CreateCheckoutSessionAsync(PricingTier tier, string successUrl, string cancelUrl, CancellationToken ct = default);
    Task<CustomerPortalResult?> CreateCustomerPortalSessionAsync(string returnUrl, CancellationToken ct = default);
    Task<SubscriptionStatusResult?> GetSubscriptionStatusAsync(CancellationToken ct = default);

    // Stripe webhook handling
    Task<StripeWebhookResult> ProcessStripeWebhookAsync(string payload, string signature, CancellationToken ct = default);
}

// Claims the user entitlement JWT carries, decoded off the token once at sign-in. The web explorer
// reads this to unlock paid features. `Tier` stays a string.
public sealed class LicenseTokenClaims
{
    /// <summary>
    /// Every claim is required, so an instance can never be built with a claim missing.
    /// </summary>
    public required Guid OrganizationId { get; init; }
    public required bool IsPaid { get; init; }
    /// <summary>
    /// Kept as text, so a tier name not matched by PricingTier still decodes.
    /// </summary>
    public required string Tier { get; init; }
    /// <summary>
    /// Expiry is carried in UTC; compare it against a UTC clock.
    /// </summary>
    public required DateTime ExpiresAtUtc { get; init; }
    public required DateTime IssuedAtUtc { get; init; }
}
