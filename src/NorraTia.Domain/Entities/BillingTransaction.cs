/*
 * Records one billing money movement for an organization, optionally tied to a subscription, with
 * Stripe identifiers kept for matching against Stripe records. The only way to build one is
 * Create, and it sets TransactionDate and CreatedAt to the current UTC time.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class BillingTransaction : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;
    
    public Guid? SubscriptionId { get; private set; }
    public virtual OrganizationSubscription? Subscription { get; private set; }
    
    // Amount in cents (Stripe format)
    public long AmountCents { get; private set; }
    /// <summary>
    /// Defaults to lowercase "usd". Create always overwrites it with the caller's value, so a
    /// loaded row carries whatever string was passed.
    /// </summary>
    public string Currency { get; private set; } = "usd";
    
    // Type of transaction (Charge, Refund, Credit)
    public TransactionType Type { get; private set; }
    
    // Description (e.g., "Professional Plan - Monthly")
    public string Description { get; private set; } = string.Empty;

    // Stripe IDs for reconciliation
    public string? StripeInvoiceId { get; private set; }
    /// <summary>
    /// Create sets only StripeInvoiceId. This field and StripeRefundId stay null on a newly created
    /// transaction.
    /// </summary>
    public string? StripeChargeId { get; private set; }
    public string? StripeRefundId { get; private set; }
    
    // Timestamp of when the transaction occurred
    public DateTime TransactionDate { get; private set; }

    private BillingTransaction() { }

    public static BillingTransaction Create(
        Guid organizationId,
        Guid? subscriptionId,
        long amountCents,
        string currency,
        TransactionType type,
        string description,
        string? stripeInvoiceId = null)
    {
        // AmountCents and Currency are stored exactly as passed, with no range or format checks.
        // Callers must supply cents, so $12.50 is 1250.
        return new BillingTransaction
        {
            OrganizationId = organizationId,
            SubscriptionId = subscriptionId,
            AmountCents = amountCents,
            Currency = currency,
            Type = type,
            Description = description,
            StripeInvoiceId = stripeInvoiceId,
            TransactionDate = DateTime.UtcNow,
            CreatedAt = DateTime.UtcNow
        };
    }
}
