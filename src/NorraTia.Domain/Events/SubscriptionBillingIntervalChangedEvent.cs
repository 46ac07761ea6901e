using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Events;

/// <summary>
/// Raised when a subscription's billing interval changes.
/// </summary>
public class SubscriptionBillingIntervalChangedEvent : IDomainEvent
{
    /// <summary>The subscription whose interval changed.</summary>
    public OrganizationSubscription Subscription { get; }

    /// <summary>The new billing interval.</summary>
    public BillingInterval NewInterval { get; }

    /// <summary>When the event was raised.</summary>
    public DateTime OccurredAt { get; } = DateTime.UtcNow;

    /// <summary>
    /// The new interval is passed on its own, apart from the subscription it concerns.
    /// </summary>
    public SubscriptionBillingIntervalChangedEvent(
        OrganizationSubscription subscription,
        BillingInterval newInterval)
    {
        Subscription = subscription;
        NewInterval = newInterval;
    }
}
