using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Events;

/// <summary>
/// Raised when a subscription is activated.
/// </summary>
public class SubscriptionActivatedEvent : IDomainEvent
{
    /// <summary>The subscription that was activated.</summary>
    public OrganizationSubscription Subscription { get; }

    /// <summary>When the event was raised.</summary>
    public DateTime OccurredAt { get; } = DateTime.UtcNow;

    /// <summary>
    /// OccurredAt is set when the event is created, not when the activation happened.
    /// </summary>
    public SubscriptionActivatedEvent(OrganizationSubscription subscription)
    {
        Subscription = subscription;
    }
}
