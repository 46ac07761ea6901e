using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks commission payout to Creator when referred Railroad generates subscription revenue
/// </summary>
public class CommissionPayout : BaseEntity
{
    /// <summary>
    /// Creator account receiving commission
    /// </summary>
    public Guid CreatorAccountId { get; private set; }

    /// <summary>
    /// Referral that generated this commission (nullable for batch payouts)
    /// </summary>
    public Guid? ReferralTrackingId { get; private set; }

    /// <summary>
    /// Commission amount in cents (USD)
    /// </summary>
    public int AmountCents { get; private set; }

    /// <summary>
    /// Currency (default USD)
    /// </summary>
    public string Currency { get; private set; } = "usd";

    /// <summary>
    /// Payout status
    /// </summary>
    public PayoutStatus Status { get; private set; }

    // ========================================
    // STRIPE INTEGRATION
    // ========================================

    /// <summary>
    /// Stripe invoice ID that generated this commission
    /// </summary>
    public string? StripeInvoiceId { get; private set; }

    /// <summary>
    /// Stripe charge ID for this commission
    /// </summary>
    public string? StripeChargeId { get; private set; }

    /// <summary>
    /// Subscription period start date (for context)
    /// </summary>
    public DateTime? InvoicePeriodStart { get; private set; }

    /// <summary>
    /// Subscription period end date (for context)
    /// </summary>
    public DateTime? InvoicePeriodEnd { get; private set; }

    /// <summary>
    /// Stripe Transfer ID (when payout made via Stripe Connect)
    /// </summary>
    public string? StripeTransferId { get; private set; }

    /// <summary>
    /// Stripe Payout ID (when payout to bank/card)
    /// </summary>
    public string? StripePayoutId { get; private set; }

    // ========================================
    // TIMESTAMPS
    // ========================================

    /// <summary>
    /// When commission was calculated
    /// </summary>
    public DateTime CalculatedAt { get; private set; }

    /// <summary>
    /// When payout is scheduled (based on batching logic)
    /// </summary>
    public DateTime? ScheduledPayoutDate { get; private set; }

    /// <summary>
    /// When payout was successfully sent
    /// </summary>
    public DateTime? PaidAt { get; private set; }

    /// <summary>
    /// When payout failed
    /// </summary>
    public DateTime? FailedAt { get; private set; }

    // ========================================
    // FAILURE TRACKING
    // ========================================

    /// <summary>
    /// Reason for payout failure (e.g., bank account invalid)
    /// </summary>
    public string? FailureReason { get; private set; }

    /// <summary>
    /// Retry count (for failed payouts)
    /// </summary>
    public int RetryCount { get; private set; }

    // ========================================
    // BATCHING
    // ========================================

    /// <summary>
    /// Batch ID for grouped payouts (micro-payout batching)
    /// </summary>
    public string? BatchId { get; private set; }

    /// <summary>
    /// Position within batch (for audit trail)
    /// </summary>
    public int? BatchSequence { get; private set; }

    /// <summary>
    /// Description
    /// </summary>
    public string? Description { get; private set; }

    // Navigation properties
    public virtual CreatorAccount Creator { get; private set; } = null!;
    /// <summary>
    /// Null for batch payouts made by CreateBatchPayout, which never sets a referral.
    /// </summary>
    public virtual ReferralTracking? ReferralTracking { get; private set; }

    /// <summary>
    /// Parameterless so EF Core can materialise rows; callers go through Calculate or
    /// CreateBatchPayout.
    /// </summary>
    private CommissionPayout()
    {
        // EF Core constructor
    }

    /// <summary>
    /// Calculate commission for a subscription payment
    /// </summary>
    public static CommissionPayout Calculate(
        Guid creatorAccountId,
        Guid referralTrackingId,
        int amountCents,
        string? stripeInvoiceId,
        string? stripeChargeId,
        DateTime? invoicePeriodStart = null,
        DateTime? invoicePeriodEnd = null,
        string? description = null)
    {
        // Guid.Empty is rejected because the payout must belong to a real creator account.
        if (creatorAccountId == Guid.Empty)
            throw new ArgumentException("Creator account ID is required", nameof(creatorAccountId));

        // Zero and negative amounts are rejected, so every payout holds at least 1 cent.
        if (amountCents <= 0)
            throw new ArgumentException("Amount must be positive", nameof(amountCents));

        // New commissions start Pending with RetryCount 0 and currency fixed to "usd" whatever the
        // invoice was billed in.
        return new CommissionPayout
        {
            CreatorAccountId = creatorAccountId,
            ReferralTrackingId = referralTrackingId,
            AmountCents = amountCents,
            Currency = "usd",
            Status = PayoutStatus.Pending,
            StripeInvoiceId = stripeInvoiceId,
            StripeChargeId = stripeChargeId,
            InvoicePeriodStart = invoicePeriodStart,
            InvoicePeriodEnd = invoicePeriodEnd,
            Description = description,
            CalculatedAt = DateTime.UtcNow,
            RetryCount = 0,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Create batch commission record
    /// </summary>
    public static CommissionPayout CreateBatchPayout(
        Guid creatorAccountId,
        int amountCents,
        string batchId,
        int batchSequence,
        DateTime scheduledPayoutDate,
        string? description = null)
    {
        // Same creator and amount rules as Calculate.
        if (creatorAccountId == Guid.Empty)
            throw new ArgumentException("Creator account ID is required", nameof(creatorAccountId));

        if (amountCents <= 0)
            throw new ArgumentException("Amount must be positive", nameof(amountCents));

        // A batch payout with no batch id could not be grouped, so blank or whitespace ids are
        // refused.
        if (string.IsNullOrWhiteSpace(batchId))
            throw new ArgumentException("Batch ID is required", nameof(batchId));

        // Batch payouts skip Pending and start Scheduled, with no referral or Stripe invoice data.
        return new CommissionPayout
        {
            CreatorAccountId = creatorAccountId,
            AmountCents = amountCents,
            Currency = "usd",
            Status = PayoutStatus.Scheduled,
            BatchId = batchId,
            BatchSequence = batchSequence,
            ScheduledPayoutDate = scheduledPayoutDate,
            Description = description,
            CalculatedAt = DateTime.UtcNow,
            RetryCount = 0,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Schedule payout for future date
    /// </summary>
    public void Schedule(DateTime payoutDate)
    {
        // Only Pending may move to Scheduled; a Scheduled payout cannot be rescheduled through
        // here.
        if (Status != PayoutStatus.Pending)
            throw new InvalidOperationException("Can only schedule pending payouts");

        Status = PayoutStatus.Scheduled;
        ScheduledPayoutDate = payoutDate;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Assign to batch
    /// </summary>
    public void AssignToBatch(string batchId, int sequence)
    {
        // No status check, so a payout in any state can be moved to another batch; the sequence is
        // stored as given.
        if (string.IsNullOrWhiteSpace(batchId))
            throw new ArgumentException("Batch ID is required", nameof(batchId));

        BatchId = batchId;
        BatchSequence = sequence;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark as processing (Stripe Transfer created)
    /// </summary>
    public void MarkProcessing(string stripeTransferId)
    {
        // Processing is reachable from Pending or Scheduled, so scheduling is optional before a
        // transfer.
        if (Status != PayoutStatus.Pending && Status != PayoutStatus.Scheduled)
            throw new InvalidOperationException("Can only process pending or scheduled payouts");

        if (string.IsNullOrWhiteSpace(stripeTransferId))
            throw new ArgumentException("Stripe transfer ID is required", nameof(stripeTransferId));

        // The transfer id stays until ResetForRetry clears it, tying the payout to the Stripe
        // transfer in flight.
        Status = PayoutStatus.Processing;
        StripeTransferId = stripeTransferId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark as paid (transfer confirmed)
    /// </summary>
    public void MarkPaid(string? stripePayoutId = null)
    {
        // Paid is only reachable from Processing, so a transfer id is always recorded before
        // PaidAt.
        if (Status != PayoutStatus.Processing)
            throw new InvalidOperationException("Can only mark processing payouts as paid");

        Status = PayoutStatus.Paid;
        StripePayoutId = stripePayoutId;
        PaidAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark as failed (with reason)
    /// </summary>
    public void MarkFailed(string reason)
    {
        // Any status may be failed, including Paid; the reason is required for the audit trail.
        if (string.IsNullOrWhiteSpace(reason))
            throw new ArgumentException("Failure reason is required", nameof(reason));

        Status = PayoutStatus.Failed;
        FailedAt = DateTime.UtcNow;
        FailureReason = reason;
        // Each failure adds one, so RetryCount counts failures rather than resets.
        RetryCount++;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reset for retry (after failure)
    /// </summary>
    public void ResetForRetry()
    {
        // Only Failed payouts go back to Pending for another attempt.
        if (Status != PayoutStatus.Failed)
            throw new InvalidOperationException("Can only retry failed payouts");

        // FailureReason and RetryCount are kept so earlier failures stay visible after the reset.
        Status = PayoutStatus.Pending;
        FailedAt = null;
        StripeTransferId = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Get commission amount in dollars
    /// </summary>
    public decimal GetAmountDollars()
    {
        // Decimal division keeps cents exact, e.g. 1234 cents gives 12.34.
        return AmountCents / 100.0m;
    }
}
