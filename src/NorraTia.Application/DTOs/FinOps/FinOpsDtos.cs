/*
 * Carries billing admin data: coupons with their limits and redemptions, refund requests with
 * their Stripe references and status, and refund analytics over a period. CouponDetailDto and
 * RefundDetailDto inherit the list shapes and add fields. A field added to CouponDto or
 * RefundRequestDto therefore appears in both views.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.FinOps;

/// <summary>
/// A discount coupon of the organisation as the admin list shows it.
/// </summary>
public class CouponDto
{
    public Guid Id { get; set; }
    public string StripeCouponId { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public CouponType Type { get; set; }
    /// <summary>
    /// DiscountValue is a bare decimal; the Type enum beside it is the only hint on this class
    /// about how to read it.
    /// </summary>
    public decimal DiscountValue { get; set; }
    public string Duration { get; set; } = string.Empty;
    public int? DurationInMonths { get; set; }
    /// <summary>
    /// MaxRedemptions is nullable, while CurrentRedemptions is a plain int that starts at 0.
    /// </summary>
    public int? MaxRedemptions { get; set; }
    public int CurrentRedemptions { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Eligible plans are held as one nullable string, not a list.
    /// </summary>
    public string? EligiblePlans { get; set; }
    public bool NewCustomersOnly { get; set; }
    public string? CampaignSource { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// A coupon with its redemptions, newest first.
/// </summary>
public class CouponDetailDto : CouponDto
{
    public string? GeographicRestriction { get; set; }
    public List<CouponRedemptionDto> Redemptions { get; set; } = new();
}

/// <summary>
/// One use of a coupon on a Stripe subscription, with the amount it took off.
/// </summary>
public class CouponRedemptionDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// UserId is a string here, while the record's own Id is a Guid.
    /// </summary>
    public string UserId { get; set; } = string.Empty;
    public string StripeSubscriptionId { get; set; } = string.Empty;
    public DateTime RedeemedAt { get; set; }
    public decimal DiscountAmount { get; set; }
}

/// <summary>
/// A refund request as the refund queue shows it.
/// </summary>
public class RefundRequestDto
{
    public Guid Id { get; set; }
    public string UserId { get; set; } = string.Empty;
    public string StripeSubscriptionId { get; set; } = string.Empty;
    public RefundType Type { get; set; }
    public decimal RequestedAmount { get; set; }
    /// <summary>
    /// ApprovedAmount is nullable and separate from RequestedAmount, so the amount approved can
    /// differ from the amount asked for.
    /// </summary>
    public decimal? ApprovedAmount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public RefundStatus Status { get; set; }
    public RefundReason Reason { get; set; }
    public string? ReasonDetails { get; set; }
    public bool AutoApproved { get; set; }
    public string? RetentionOfferMade { get; set; }
    public bool RetentionOfferAccepted { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ApprovedAt { get; set; }
    public DateTime? ProcessedAt { get; set; }
}

/// <summary>
/// A refund request with its Stripe ids, admin notes and approver.
/// </summary>
public class RefundDetailDto : RefundRequestDto
{
    public Guid OrganizationId { get; set; }
    public string? StripePaymentIntentId { get; set; }
    public string? StripeRefundId { get; set; }
    public string? AdminNotes { get; set; }
    public string? ApprovedByUserId { get; set; }
}

/// <summary>
/// Refund counts and amounts over a period; ApprovalRate is a percentage.
/// </summary>
public class RefundAnalyticsDto
{
    public int TotalRequests { get; set; }
    public int PendingRequests { get; set; }
    public int ApprovedRequests { get; set; }
    public int RejectedRequests { get; set; }
    public int ProcessedRequests { get; set; }
    public decimal TotalRefundedAmount { get; set; }
    public decimal AverageRefundAmount { get; set; }
    public decimal ApprovalRate { get; set; }
    public int AutoApprovedCount { get; set; }
    public int RetentionSuccessCount { get; set; }
    /// <summary>
    /// Counts keyed by reason as text; starts as an empty dictionary rather than null.
    /// </summary>
    public Dictionary<string, int> ReasonBreakdown { get; set; } = new();
}
