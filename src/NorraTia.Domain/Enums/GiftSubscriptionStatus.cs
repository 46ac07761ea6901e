/*
 * Lists the states a gift subscription can be in.
 */
namespace NorraTia.Domain.Enums;

public enum GiftSubscriptionStatus
{
    Pending = 0,
    Claimed = 1,
    Expired = 2,
    Cancelled = 3,
    Refunded = 4,
    /// <summary>
    /// Canceled is its own value, 5, separate from Cancelled at 3.
    /// </summary>
    Canceled = 5,
    Unclaimed = 6
}
