/*
 * Holds one refund request against an organization's Stripe subscription and records its decision,
 * its Stripe outcome and any retention offer. Create stores the arguments as given with status
 * Pending. Each later method overwrites Status and stamps UpdatedAt without looking at the current
 * status, so callers decide the order, for example approving a request before MarkProcessed
 * records the Stripe refund.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Refund request with automatic anti-abuse detection.
/// Tracks the full lifecycle: request → auto-approve/manual review → processed/rejected.
/// </summary>
public class RefundRequest : BaseEntity, ITenantEntity
{
    /// <summary>
    /// The new modifier hides an inherited UserId member, and this one holds the requester as a
    /// string.
    /// </summary>
    public new string UserId { get; private set; } = string.Empty;
    public Guid OrganizationId { get; set; }
    
    // Stripe linkage
    public string StripeSubscriptionId { get; private set; } = string.Empty;
    public string? StripePaymentIntentId { get; private set; }
    public string? StripeRefundId { get; private set; }

    // Refund details
    public RefundType Type { get; private set; }
    public decimal RequestedAmount { get; private set; }
    public decimal? ApprovedAmount { get; private set; }
    /// <summary>
    /// Defaults to "usd", and Create's currency parameter has the same default.
    /// </summary>
    public string Currency { get; private set; } = "usd";
    
    // Status tracking
    public RefundStatus Status { get; private set; }
    public RefundReason Reason { get; private set; }
    public string? ReasonDetails { get; private set; }
    public string? AdminNotes { get; private set; }
    
    // Approval tracking
    public string? ApprovedByUserId { get; private set; }
    public DateTime? ApprovedAt { get; private set; }
    public DateTime? ProcessedAt { get; private set; }
    
    // Anti-abuse: auto-approved if all criteria pass
    public bool AutoApproved { get; private set; }
    public string? RetentionOfferMade { get; private set; }
    public bool RetentionOfferAccepted { get; private set; }

    // EF Core parameterless constructor
    public RefundRequest() { }

    public static RefundRequest Create(
        Guid organizationId,
        string userId,
        string stripeSubscriptionId,
        string? stripePaymentIntentId,
        RefundType type,
        decimal requestedAmount,
        RefundReason reason,
        string? reasonDetails = null,
        string currency = "usd")
    {
        // ApprovedAmount, approver and timestamps stay null until a decision method sets them.
        return new RefundRequest
        {
            OrganizationId = organizationId,
            UserId = userId,
            StripeSubscriptionId = stripeSubscriptionId,
            StripePaymentIntentId = stripePaymentIntentId,
            Type = type,
            RequestedAmount = requestedAmount,
            Currency = currency,
            Status = RefundStatus.Pending,
            Reason = reason,
            ReasonDetails = reasonDetails,
            AutoApproved = false,
            RetentionOfferAccepted = false,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void Approve(decimal approvedAmount, string approvedByUserId, string? adminNotes = null)
    {
        // The approved amount can differ from the request; a 50.00 request can be approved at
        // 25.00 for a partial refund. AdminNotes is replaced, and becomes null when no notes are
        // passed.
        Status = RefundStatus.Approved;
        ApprovedAmount = approvedAmount;
        ApprovedByUserId = approvedByUserId;
        AdminNotes = adminNotes;
        ApprovedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AutoApprove(decimal approvedAmount)
    {
        Status = RefundStatus.Approved;
        ApprovedAmount = approvedAmount;
        // Marks the decision as automatic and leaves ApprovedByUserId and AdminNotes as they were.
        AutoApproved = true;
        ApprovedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Reject(string approvedByUserId, string adminNotes)
    {
        Status = RefundStatus.Rejected;
        // A rejection reuses the approver and approval-time fields to record who rejected and
        // when, and it leaves ApprovedAmount unchanged.
        ApprovedByUserId = approvedByUserId;
        AdminNotes = adminNotes;
        ApprovedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkProcessed(string stripeRefundId)
    {
        Status = RefundStatus.Processed;
        // Keeps Stripe's refund ID so the processed request links back to the actual refund.
        StripeRefundId = stripeRefundId;
        ProcessedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkFailed(string adminNotes)
    {
        Status = RefundStatus.Failed;
        // This replaces any earlier notes, such as an approver's, and ProcessedAt stays unset.
        AdminNotes = adminNotes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Offer a retention discount/credit instead of cash refund.
    /// </summary>
    public void MakeRetentionOffer(string offerDescription)
    {
        // Only records the offer text; the status stays as it was until AcceptRetentionOffer is
        // called.
        RetentionOfferMade = offerDescription;
        UpdatedAt = DateTime.UtcNow;
    }

    public void AcceptRetentionOffer()
    {
        RetentionOfferAccepted = true;
        Status = RefundStatus.Rejected; // No refund issued — credit applied instead
        // If no offer was recorded, the interpolated null leaves the offer part of this note
        // empty.
        AdminNotes = $"Customer accepted retention offer: {RetentionOfferMade}";
        UpdatedAt = DateTime.UtcNow;
    }
}
