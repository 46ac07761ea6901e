/*
 * Models a subscription plan tier that one person buys for a recipient email and that a user later
 * redeems with a short random code. Create validates the purchase and starts the gift as Pending,
 * with the code valid for 12 months. Payment identifiers are attached afterwards through the two
 * Set methods. Status is a plain string, and most mutators act only while it is Pending: Claim
 * moves it to Claimed and stores the passed subscription id, while Cancel, Expire and Refund set
 * their own status strings. Delivery scheduling and notification flags are tracked apart from
 * Status and leave it unchanged.
 */
using System.Security.Cryptography;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Gift subscription from one user to another.
/// Recipient can claim the gift using the provided code.
/// Subscription is created on claim.
/// </summary>
public class GiftSubscription : BaseEntity
{
    // Purchaser info
    public Guid? PurchaserId { get; private set; }
    public string PurchaserEmail { get; private set; } = string.Empty;
    public string? PurchaserName { get; private set; }

    // Recipient info
    public string RecipientEmail { get; private set; } = string.Empty;
    public string? RecipientName { get; private set; }

    // Gift details
    public Guid TierId { get; private set; }
    /// <summary>
    /// Only checked for being non-blank; the code does not compare it with DurationMonths, which
    /// Create only requires to be positive.
    /// </summary>
    public string BillingInterval { get; private set; } = string.Empty; // "month" or "year"
    public int DurationMonths { get; private set; } // 1 for monthly, 12 for yearly
    public string PriceId { get; private set; } = string.Empty; // Stripe price ID
    public decimal AmountPaid { get; private set; }

    // Claim
    public string Code { get; private set; } = string.Empty; // Short 8-character code
    /// <summary>
    /// Compared as an exact, case-sensitive literal throughout the class: Create sets "Pending",
    /// Claim sets "Claimed", and Expire, Cancel and Refund set "Expired", "Cancelled" and
    /// "Refunded".
    /// </summary>
    public string Status { get; private set; } = "Pending"; // Pending, Claimed, Expired, Cancelled, Refunded
    public string? Message { get; private set; } // Personalized message
    public DateTime? ClaimedAt { get; private set; }
    public Guid? ClaimedBy { get; private set; }
    /// <summary>
    /// Create sets this to 12 months after creation, and Claim rejects any call made strictly after
    /// it. No member here sets Status to Expired on its own, so Expire has to be called for that.
    /// </summary>
    public DateTime ExpiresAt { get; private set; }
    public DateTime PurchasedAt { get; private set; }

    // Stripe
    public string? StripeSessionId { get; private set; }
    public string? StripePaymentIntentId { get; private set; }

    // Promotional code (optional)
    public Guid? PromotionalCodeId { get; private set; }
    public decimal? DiscountAmount { get; private set; }

    // Created subscription reference (on claim)
    public Guid? SubscriptionId { get; private set; }

    // Refund tracking
    public bool IsRefunded { get; private set; }
    /// <summary>
    /// Refund sets these together with IsRefunded and the Refunded status; RefundReason may stay
    /// null.
    /// </summary>
    public DateTime? RefundedAt { get; private set; }
    public string? RefundReason { get; private set; }
    public string? StripeRefundId { get; private set; }

    // Scheduled Delivery
    public DateTime? ScheduledDeliveryAt { get; private set; }
    /// <summary>
    /// MarkNotificationSent writes the flag and timestamp together, and ResetNotificationStatus
    /// clears them together; neither touches ScheduledDeliveryAt or Status.
    /// </summary>
    public bool NotificationSent { get; private set; }
    public DateTime? NotificationSentAt { get; private set; }

    // Navigation
    public virtual ApplicationUser? Purchaser { get; private set; }
    public virtual ApplicationUser? ClaimedByUser { get; private set; }
    public virtual SubscriptionPlan Tier { get; private set; } = null!;
    public virtual PromotionalCode? PromotionalCode { get; private set; }
    public virtual OrganizationSubscription? Subscription { get; private set; }

    /// <summary>
    /// Parameterless and private: outside the class, instances come only from Create or from EF
    /// Core materialisation.
    /// </summary>
    private GiftSubscription() { } // EF Core constructor

    /// <summary>
    /// Validates the input, then builds a Pending gift with a fresh Guid, a new code and both
    /// emails lowercased. It rejects blank emails, a blank billing interval, an empty tier id, and
    /// a zero or negative duration or amount paid. priceId, message, names and promotion fields are
    /// stored as passed.
    /// </summary>
    public static GiftSubscription Create(
        string purchaserEmail,
        string recipientEmail,
        Guid tierId,
        string billingInterval,
        int durationMonths,
        string priceId,
        decimal amountPaid,
        string? message = null,
        string? recipientName = null,
        string? purchaserName = null,
        Guid? purchaserId = null,
        Guid? promotionalCodeId = null,
        decimal? discountAmount = null)
    {
        if (string.IsNullOrWhiteSpace(purchaserEmail))
            throw new ArgumentException("Purchaser email is required", nameof(purchaserEmail));

        if (string.IsNullOrWhiteSpace(recipientEmail))
            throw new ArgumentException("Recipient email is required", nameof(recipientEmail));

        if (tierId == Guid.Empty)
            throw new ArgumentException("Tier ID cannot be empty", nameof(tierId));

        if (string.IsNullOrWhiteSpace(billingInterval))
            throw new ArgumentException("Billing interval is required", nameof(billingInterval));

        if (durationMonths <= 0)
            throw new ArgumentException("Duration must be positive", nameof(durationMonths));

        if (amountPaid <= 0)
            throw new ArgumentException("Amount paid must be positive", nameof(amountPaid));

        return new GiftSubscription
        {
            Id = Guid.NewGuid(),
            PurchaserId = purchaserId,
            PurchaserEmail = purchaserEmail.ToLowerInvariant(),
            PurchaserName = purchaserName,
            RecipientEmail = recipientEmail.ToLowerInvariant(),
            RecipientName = recipientName,
            TierId = tierId,
            BillingInterval = billingInterval,
            DurationMonths = durationMonths,
            PriceId = priceId,
            AmountPaid = amountPaid,
            Status = "Pending",
            Code = GenerateGiftCode(),
            Message = message,
            PurchasedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddMonths(12), // Gift code valid for 12 months
            PromotionalCodeId = promotionalCodeId,
            DiscountAmount = discountAmount,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Checks arguments before state, so an empty id throws ArgumentException even on a gift that
    /// is no longer Pending. Any status other than Pending, including Expired, Cancelled or
    /// Refunded, throws with the already-claimed message. The expiry test is strict, so a claim at
    /// exactly ExpiresAt still succeeds.
    /// </summary>
    public void Claim(Guid userId, Guid subscriptionId)
    {
        if (userId == Guid.Empty)
            throw new ArgumentException("User ID cannot be empty", nameof(userId));

        if (subscriptionId == Guid.Empty)
            throw new ArgumentException("Subscription ID cannot be empty", nameof(subscriptionId));

        if (Status != "Pending")
            throw new InvalidOperationException("Gift already claimed");

        if (DateTime.UtcNow > ExpiresAt)
            throw new InvalidOperationException("Gift expired");

        ClaimedAt = DateTime.UtcNow;
        ClaimedBy = userId;
        SubscriptionId = subscriptionId;
        Status = "Claimed";
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets Expired from any status, including Claimed or Refunded, and checks neither ExpiresAt
    /// nor IsRefunded.
    /// </summary>
    public void Expire()
    {
        Status = "Expired";
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Refuses only Claimed; a Pending, Expired or Refunded gift becomes Cancelled, and any refund
    /// fields already set are left as they were.
    /// </summary>
    public void Cancel()
    {
        if (Status == "Claimed")
            throw new InvalidOperationException("Cannot cancel a claimed gift");

        Status = "Cancelled";
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// True only for a Pending, unrefunded gift within 30 days of PurchasedAt, with the boundary
    /// included. A gift bought at 10:00 on day 0 stays eligible until exactly 10:00 on day 30.
    /// </summary>
    public bool IsRefundEligible => Status == "Pending" && !IsRefunded && DateTime.UtcNow <= PurchasedAt.AddDays(30);

    /// <summary>
    /// Truncates toward zero and clamps at 0: with 19.6 days left it returns 19, and once the
    /// window has passed the negative span becomes 0. It ignores Status, so a claimed gift can
    /// still show days remaining.
    /// </summary>
    public int RefundWindowDaysRemaining => Math.Max(0,
        (int)(PurchasedAt.AddDays(30) - DateTime.UtcNow).TotalDays);

    /// <summary>
    /// Guards run in this order: Claimed status, an earlier refund, the 30-day window (with the
    /// same inclusive boundary as IsRefundEligible), then a blank refund id. Other statuses, such
    /// as Cancelled or Expired, pass the guards. On success it records the refund data and sets
    /// Status to Refunded.
    /// </summary>
    public void Refund(string stripeRefundId, string? reason = null)
    {
        if (Status == "Claimed")
            throw new InvalidOperationException("Cannot refund a claimed gift subscription");

        if (IsRefunded)
            throw new InvalidOperationException("Gift subscription has already been refunded");

        if (DateTime.UtcNow > PurchasedAt.AddDays(30))
            throw new InvalidOperationException("Refund window has expired (30 days from purchase)");

        if (string.IsNullOrWhiteSpace(stripeRefundId))
            throw new ArgumentException("Stripe refund ID is required", nameof(stripeRefundId));

        IsRefunded = true;
        RefundedAt = DateTime.UtcNow;
        RefundReason = reason;
        StripeRefundId = stripeRefundId;
        Status = "Refunded";
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetStripeSessionId(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
            throw new ArgumentException("Session ID is required", nameof(sessionId));

        StripeSessionId = sessionId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetStripePaymentIntent(string paymentIntentId)
    {
        if (string.IsNullOrWhiteSpace(paymentIntentId))
            throw new ArgumentException("Payment intent ID is required", nameof(paymentIntentId));

        StripePaymentIntentId = paymentIntentId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Works only while the gift is Pending; the new email is lowercased as in Create.
    /// </summary>
    public void UpdateRecipientEmail(string newEmail, string? newName = null)
    {
        if (Status != "Pending")
            throw new InvalidOperationException("Cannot update recipient after gift has been claimed");

        if (string.IsNullOrWhiteSpace(newEmail))
            throw new ArgumentException("Email is required", nameof(newEmail));

        RecipientEmail = newEmail.ToLowerInvariant();
        // A null name keeps the current RecipientName, but an empty string still overwrites it.
        if (newName != null)
            RecipientName = newName;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Works only while the gift is Pending.
    /// </summary>
    public void ScheduleDelivery(DateTime deliveryDate)
    {
        if (Status != "Pending")
            throw new InvalidOperationException("Cannot schedule delivery for a non-pending gift");

        // DateTime comparison ignores Kind, so a local time is compared as if it were UTC. A value
        // equal to the current instant passes, because the test is strict.
        if (deliveryDate < DateTime.UtcNow)
            throw new ArgumentException("Delivery date must be in the future", nameof(deliveryDate));

        ScheduledDeliveryAt = deliveryDate;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Clears the schedule in any status; there is no Pending check.
    /// </summary>
    public void ClearScheduledDelivery()
    {
        ScheduledDeliveryAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Has no status check, and a second call overwrites the earlier NotificationSentAt.
    /// </summary>
    public void MarkNotificationSent()
    {
        NotificationSent = true;
        NotificationSentAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only a Pending gift can be reset; the flag and time are cleared so the notification reads as
    /// unsent again.
    /// </summary>
    public void ResetNotificationStatus()
    {
        if (Status != "Pending")
            throw new InvalidOperationException("Cannot resend notification for a non-pending gift");

        NotificationSent = false;
        NotificationSentAt = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Builds an 8-character code from a 32-symbol alphabet, which gives 32^8 (about 1.1 trillion)
    /// possible codes. Each symbol is chosen independently and uniformly by
    /// RandomNumberGenerator.GetInt32.
    /// </summary>
    private static string GenerateGiftCode()
    {
        const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // Avoid confusing characters
        return new string(Enumerable.Range(0, 8)
            .Select(_ => chars[RandomNumberGenerator.GetInt32(chars.Length)])
            .ToArray());
    }
}
