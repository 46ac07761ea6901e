using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Events;

/// <summary>
/// Raised when a subscription is cancelled, either immediately or at period end.
/// </summary>
public class SubscriptionCancelledEvent : IDomainEvent
{
    /// <summary>The subscription that was cancelled.</summary>
    public OrganizationSubscription Subscription { get; }

    /// <summary>Whether the cancellation was effective immediately.</summary>
    public bool Immediate { get; }

    /// <summary>When the event was raised.</summary>
    public DateTime OccurredAt { get; } = DateTime.UtcNow;

    /// <summary>
    /// When immediate is false the cancellation takes effect at period end.
    /// </summary>
    public SubscriptionCancelledEvent(OrganizationSubscription subscription, bool immediate)
    {
        Subscription = subscription;
        Immediate = immediate;
    }
}
