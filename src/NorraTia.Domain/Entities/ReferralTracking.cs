/*
 * Records one creator's referral of an organization and user, and keeps running commission totals
 * in cents. Create checks the IDs and the commission percent and starts the referral as Pending.
 * ActivateSubscription moves Pending to Active or Churned to Reactivated, Cancel moves Active or
 * Reactivated to Churned, and a churned referral can be activated again. RecordCommission raises
 * the earned total, and RecordPayout raises the paid total but never past what has been earned.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks referral relationships and commissions
/// </summary>
public class ReferralTracking : BaseEntity
{
    public Guid CreatorAccountId { get; private set; }
    public Guid ReferredOrganizationId { get; private set; }
    public Guid ReferredUserId { get; private set; }
    public Guid? OrganizationSubscriptionId { get; private set; }
    public string? StripeSubscriptionId { get; private set; }

    // Commission configuration
    public decimal CommissionPercent { get; private set; }
    public decimal UserDiscountPercent { get; private set; }

    // Referral status
    public ReferralStatus Status { get; private set; }

    // Referral timeline
    public DateTime ReferredAt { get; private set; }
    public DateTime? SubscribedAt { get; private set; }
    public DateTime? CancelledAt { get; private set; }

    // Financial tracking
    public int TotalCommissionEarnedCents { get; private set; }
    public int TotalCommissionPaidCents { get; private set; }
    /// <summary>
    /// Computed on each read as earned minus paid, for example 5000 earned and 3000 paid gives
    /// 2000; RecordPayout refuses amounts above this value, so it does not go below zero through
    /// that method.
    /// </summary>
    public int PendingCommissionCents => TotalCommissionEarnedCents - TotalCommissionPaidCents;

    // Referral details
    public string? InitialPlanName { get; private set; }
    public int? InitialPriceCents { get; private set; }

    // Referral tracking
    public string? ReferralCode { get; private set; }
    public string? LandingPage { get; private set; }
    public string? UtmSource { get; private set; }
    public string? UtmMedium { get; private set; }
    public string? UtmCampaign { get; private set; }

    // Navigation properties
    public virtual CreatorAccount Creator { get; private set; } = null!;
    public virtual Organization ReferredOrganization { get; private set; } = null!;
    public virtual OrganizationSubscription? Subscription { get; private set; }
    public virtual ICollection<CommissionPayout> Payouts { get; private set; } = new List<CommissionPayout>();

    /// <summary>
    /// Because this constructor is private, code outside the class builds instances through Create.
    /// </summary>
    private ReferralTracking() { } // EF Core

    /// <summary>
    /// The referral starts as Pending. Each timestamp comes from its own UtcNow call, so
    /// ReferredAt, CreatedAt and UpdatedAt can differ by a few ticks.
    /// </summary>
    public static ReferralTracking Create(
        Guid creatorAccountId,
        Guid referredOrganizationId,
        Guid referredUserId,
        decimal commissionPercent,
        decimal userDiscountPercent,
        string? referralCode = null,
        string? landingPage = null,
        string? utmSource = null,
        string? utmMedium = null,
        string? utmCampaign = null)
    {
        if (creatorAccountId == Guid.Empty)
            throw new ArgumentException("Creator account ID is required", nameof(creatorAccountId));

        if (referredOrganizationId == Guid.Empty)
            throw new ArgumentException("Referred organization ID is required", nameof(referredOrganizationId));

        if (referredUserId == Guid.Empty)
            throw new ArgumentException("Referred user ID is required", nameof(referredUserId));

        // Both bounds are inclusive: 0 and 100 pass, while -0.01 or 100.01 throw.
        if (commissionPercent < 0 || commissionPercent > 100)
            throw new ArgumentException("Commission percent must be between 0 and 100", nameof(commissionPercent));

        return new ReferralTracking
        {
            CreatorAccountId = creatorAccountId,
            ReferredOrganizationId = referredOrganizationId,
            ReferredUserId = referredUserId,
            CommissionPercent = commissionPercent,
            UserDiscountPercent = userDiscountPercent,
            Status = ReferralStatus.Pending,
            ReferredAt = DateTime.UtcNow,
            ReferralCode = referralCode,
            LandingPage = landingPage,
            UtmSource = utmSource,
            UtmMedium = utmMedium,
            UtmCampaign = utmCampaign,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void ActivateSubscription(Guid subscriptionId, string stripeSubscriptionId, string planName, int priceCents)
    {
        // An Active or Reactivated referral can't be activated a second time, so a repeated
        // activation throws instead of overwriting the subscription details.
        if (Status != ReferralStatus.Pending && Status != ReferralStatus.Churned)
            throw new InvalidOperationException("Can only activate pending or churned referrals");

        OrganizationSubscriptionId = subscriptionId;
        StripeSubscriptionId = stripeSubscriptionId;
        // The target status depends on where the referral came from: Churned goes to Reactivated
        // and Pending goes to Active.
        Status = Status == ReferralStatus.Churned ? ReferralStatus.Reactivated : ReferralStatus.Active;
        SubscribedAt = DateTime.UtcNow;
        InitialPlanName = planName;
        InitialPriceCents = priceCents;
        // Each activation overwrites SubscribedAt and the initial plan and price, and it clears
        // the cancellation time left by an earlier Cancel.
        CancelledAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordCommission(int amountCents)
    {
        // Zero and negative amounts throw, so the earned total only grows.
        if (amountCents <= 0)
            throw new ArgumentException("Amount must be positive", nameof(amountCents));

        TotalCommissionEarnedCents += amountCents;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordPayout(int amountCents)
    {
        if (amountCents <= 0)
            throw new ArgumentException("Amount must be positive", nameof(amountCents));

        // With 5000 earned and 4000 paid, 1000 is pending: a payout of 1500 throws, while 1000
        // succeeds and leaves 0 pending.
        if (amountCents > PendingCommissionCents)
            throw new InvalidOperationException("Cannot pay more than pending commission");

        TotalCommissionPaidCents += amountCents;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Cancel(string? reason = null)
    {
        // A Pending referral was never activated, and a Churned one is already cancelled, so both
        // throw here.
        if (Status != ReferralStatus.Active && Status != ReferralStatus.Reactivated)
            throw new InvalidOperationException("Can only cancel active referrals");

        Status = ReferralStatus.Churned;
        CancelledAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public bool IsGeneratingCommissions()
    {
        // Soft-deleted referrals report false even when their status is Active or Reactivated.
        return (Status == ReferralStatus.Active || Status == ReferralStatus.Reactivated) && !IsDeleted;
    }
}
