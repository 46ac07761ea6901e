using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.GiftSubscriptions;

/// <summary>
/// Query to get a gift subscription by its unique code.
/// Used for public validation before the recipient logs in or registers.
/// </summary>
public class GetGiftSubscriptionByCodeQuery : IQuery<GetGiftSubscriptionByCodeResult>
{
    public required string Code { get; init; }
}

/// <summary>
/// Result containing gift subscription details for validation.
/// </summary>
public class GetGiftSubscriptionByCodeResult
{
    public required Guid Id { get; init; }
    public required string Code { get; init; }
    public required GiftSubscriptionStatus Status { get; init; }
    public required string RecipientEmail { get; init; }
    public string? RecipientName { get; init; }
    public required string PurchaserName { get; init; }
    public string? PersonalMessage { get; init; }
    public required string TierName { get; init; }
    public required BillingInterval BillingInterval { get; init; }
    public required int DurationMonths { get; init; }
    public required decimal AmountPaid { get; init; }
    public required DateTime PurchasedAt { get; init; }
    public required DateTime ExpiresAt { get; init; }
    public DateTime? ClaimedAt { get; init; }
    public string? ClaimedByName { get; init; }
    /// <summary>
    /// Expired either by the stored status or because ExpiresAt has passed, since the status may
    /// not yet reflect the date.
    /// </summary>
    public bool IsExpired => Status == GiftSubscriptionStatus.Expired || ExpiresAt < DateTime.UtcNow;
    public bool CanBeClaimed => Status == GiftSubscriptionStatus.Unclaimed && !IsExpired;

    /// <summary>Whether this gift has been refunded.</summary>
    public bool IsRefunded { get; init; }

    /// <summary>When the gift was refunded, if applicable.</summary>
    public DateTime? RefundedAt { get; init; }

    /// <summary>Whether this gift is eligible for refund (unclaimed and within 30-day window).</summary>
    public bool IsRefundEligible
    {
        get
        {
            // Claimed, expired-status or already-refunded gifts are never refundable, whatever the
            // date.
            if (Status != GiftSubscriptionStatus.Unclaimed || IsRefunded) return false;
            const int refundWindowDays = 30;
            // The window includes its last moment, e.g. bought on the 1st at 10:00, refundable
            // until the 31st at 10:00; PurchasedAt is compared with UtcNow, so it must be stored
            // in UTC.
            return DateTime.UtcNow <= PurchasedAt.AddDays(refundWindowDays);
        }
    }

    /// <summary>Days remaining in the refund window (0 if expired).</summary>
    public int RefundWindowDaysRemaining
    {
        get
        {
            const int refundWindowDays = 30;
            var deadline = PurchasedAt.AddDays(refundWindowDays);
            // The cast truncates, so 29.9 days left reads as 29 and the last partial day reads as
            // 0 while IsRefundEligible can still be true; this value ignores status and refund
            // state.
            return Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalDays);
        }
    }
}
