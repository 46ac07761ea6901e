using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.GiftSubscriptions;

/// <summary>
/// Command to create a new gift subscription after successful Stripe payment
/// </summary>
public class CreateGiftSubscriptionCommand : ICommand<CreateGiftSubscriptionResult>
{
    /// <summary>
    /// Stripe Checkout Session ID for tracking
    /// </summary>
    public required string StripeSessionId { get; init; }

    /// <summary>
    /// Stripe Payment Intent ID for refunds/verification
    /// </summary>
    public required string StripePaymentIntentId { get; init; }

    /// <summary>
    /// Email of person purchasing the gift
    /// </summary>
    public required string PurchaserEmail { get; init; }

    /// <summary>
    /// Name of person purchasing the gift (optional)
    /// </summary>
    public string? PurchaserName { get; init; }

    /// <summary>
    /// User ID if purchaser is logged in
    /// </summary>
    public Guid? PurchaserId { get; init; }

    /// <summary>
    /// Email of person receiving the gift
    /// </summary>
    public required string RecipientEmail { get; init; }

    /// <summary>
    /// Name of person receiving the gift (optional)
    /// </summary>
    public string? RecipientName { get; init; }

    /// <summary>
    /// Subscription tier ID (Starter, Professional, Enterprise)
    /// </summary>
    public required Guid TierId { get; init; }

    /// <summary>
    /// Billing interval (Monthly or Annual)
    /// </summary>
    public required BillingInterval BillingInterval { get; init; }

    /// <summary>
    /// Duration in months (3, 6, or 12)
    /// </summary>
    public required int DurationMonths { get; init; }

    /// <summary>
    /// Amount paid in dollars
    /// </summary>
    public required decimal AmountPaid { get; init; }

    /// <summary>
    /// Optional personal message (max 300 chars)
    /// </summary>
    public string? PersonalMessage { get; init; }

    /// <summary>
    /// Promotional code applied (optional)
    /// </summary>
    public string? PromotionalCode { get; init; }

    /// <summary>
    /// Discount amount in dollars (if promo code used)
    /// </summary>
    public decimal? DiscountAmount { get; init; }
}

/// <summary>
/// Result from creating a gift subscription
/// </summary>
public class CreateGiftSubscriptionResult
{
    /// <summary>
    /// Gift subscription ID
    /// </summary>
    public required Guid GiftSubscriptionId { get; init; }

    /// <summary>
    /// Redemption code (16 characters)
    /// </summary>
    public required string RedemptionCode { get; init; }

    /// <summary>
    /// Expiration date
    /// </summary>
    public required DateTime ExpiresAt { get; init; }

    /// <summary>
    /// Tier name for confirmation email
    /// </summary>
    public required string TierName { get; init; }

    /// <summary>
    /// Duration months for confirmation email
    /// </summary>
    public required int DurationMonths { get; init; }

    /// <summary>
    /// Recipient email for confirmation email
    /// </summary>
    public required string RecipientEmail { get; init; }
}
