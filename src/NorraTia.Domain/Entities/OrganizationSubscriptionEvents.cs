/*
 * Defines immutable domain event objects that describe changes to an organization's subscription,
 * and each one stamps its own UTC time in its constructor. The creation event carries only IDs.
 * Every other event holds a reference to the OrganizationSubscription entity itself, plus the
 * detail that changed where there is one: an immediate flag, the new status or the new billing
 * interval. Because Subscription is a live reference, a handler reads the entity's state at
 * handling time, which may differ from its state when the event was built.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities;

// ============================================
// DOMAIN EVENTS
// ============================================

public class SubscriptionCreatedEvent : IDomainEvent
{
    /// <summary>
    /// Only identifiers are carried here, so a consumer that needs the subscription's details has
    /// to load it by SubscriptionId.
    /// </summary>
    public Guid SubscriptionId { get; }
    public Guid OrganizationId { get; }
    public DateTime OccurredAt { get; }

    public SubscriptionCreatedEvent(Guid subscriptionId, Guid organizationId)
    {
        SubscriptionId = subscriptionId;
        OrganizationId = organizationId;
        // Read from the clock at construction, so it records when the event object was built, not
        // when it is dispatched or handled.
        OccurredAt = DateTime.UtcNow;
    }
}

public class SubscriptionActivatedEvent : IDomainEvent
{
    public OrganizationSubscription Subscription { get; }
    public DateTime OccurredAt { get; }
    public SubscriptionActivatedEvent(OrganizationSubscription subscription) { Subscription = subscription; OccurredAt = DateTime.UtcNow; }
}

public class SubscriptionRenewedEvent : IDomainEvent
{
    public OrganizationSubscription Subscription { get; }
    public DateTime OccurredAt { get; }
    public SubscriptionRenewedEvent(OrganizationSubscription subscription) { Subscription = subscription; OccurredAt = DateTime.UtcNow; }
}

public class SubscriptionCancelledEvent : IDomainEvent
{
    public OrganizationSubscription Subscription { get; }
    public bool Immediate { get; }
    public DateTime OccurredAt { get; }
    /// <summary>
    /// The immediate flag is stored exactly as passed; the event does not check it against the
    /// subscription's state.
    /// </summary>
    public SubscriptionCancelledEvent(OrganizationSubscription subscription, bool immediate) { Subscription = subscription; Immediate = immediate; OccurredAt = DateTime.UtcNow; }
}

public class SubscriptionStatusUpdatedEvent : IDomainEvent
{
    public OrganizationSubscription Subscription { get; }
    public SubscriptionStatus NewStatus { get; }
    public DateTime OccurredAt { get; }
    /// <summary>
    /// NewStatus is copied as an enum value, so it keeps the value passed in even if the referenced
    /// subscription's status changes again before handling.
    /// </summary>
    public SubscriptionStatusUpdatedEvent(OrganizationSubscription subscription, SubscriptionStatus newStatus) { Subscription = subscription; NewStatus = newStatus; OccurredAt = DateTime.UtcNow; }
}

public class SubscriptionBillingPeriodUpdatedEvent : IDomainEvent
{
    public OrganizationSubscription Subscription { get; }
    public BillingInterval NewInterval { get; }
    public DateTime OccurredAt { get; }
    public SubscriptionBillingPeriodUpdatedEvent(OrganizationSubscription subscription, BillingInterval newInterval) { Subscription = subscription; NewInterval = newInterval; OccurredAt = DateTime.UtcNow; }
}

public class SubscriptionCancellationScheduledEvent : IDomainEvent
{
    public OrganizationSubscription Subscription { get; }
    public DateTime OccurredAt { get; }
    public SubscriptionCancellationScheduledEvent(OrganizationSubscription subscription) { Subscription = subscription; OccurredAt = DateTime.UtcNow; }
}
