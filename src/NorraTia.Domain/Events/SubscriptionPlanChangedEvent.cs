using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Events;

/// <summary>
/// Raised when a subscription's plan changes.
/// </summary>
public class SubscriptionPlanChangedEvent : IDomainEvent
{
    /// <summary>The subscription whose plan changed.</summary>
    public OrganizationSubscription Subscription { get; }

    /// <summary>Identifier of the new plan.</summary>
    public Guid NewPlanId { get; }

    /// <summary>When the event was raised.</summary>
    public DateTime OccurredAt { get; } = DateTime.UtcNow;

    /// <summary>
    /// The new plan id is passed on its own, apart from the subscription it concerns.
    /// </summary>
    public SubscriptionPlanChangedEvent(OrganizationSubscription subscription, Guid newPlanId)
    {
        Subscription = subscription;
        NewPlanId = newPlanId;
    }
}
