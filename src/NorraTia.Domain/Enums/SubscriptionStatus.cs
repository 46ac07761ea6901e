/*
 * Lists subscription states with explicit values 0 to 14; Active is 0, so an unset field reads as
 * Active.
 */
namespace NorraTia.Domain.Enums;

/// <summary>
/// Status of a subscription.
/// </summary>
public enum SubscriptionStatus
{
    Active = 0,
    PendingCancellation = 1,
    Cancelled = 2,
    PastDue = 3,
    Trial = 4,
    Unpaid = 5,
    Incomplete = 6,
    IncompleteExpired = 7,
    Paused = 8,
    Pending = 9,
    Trialing = 10,
    PendingReactivation = 11,
    Expired = 12,
    Cancelling = 13,
    Grandfathered = 14
}
