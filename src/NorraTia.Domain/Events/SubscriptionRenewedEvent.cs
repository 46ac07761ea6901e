using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Events;

/// <summary>
/// Raised when a subscription's billing period is renewed.
/// </summary>
public class SubscriptionRenewedEvent : IDomainEvent
{
    /// <summary>The subscription that was renewed.</summary>
    public OrganizationSubscription Subscription { get; }

    /// <summary>When the event was raised.</summary>
    public DateTime OccurredAt { get; } = DateTime.UtcNow;

    /// <summary>
    /// OccurredAt is the time of construction, in UTC.
    /// </summary>
    public SubscriptionRenewedEvent(OrganizationSubscription subscription)
    {
        Subscription = subscription;
    }
}
