/*
 * Tracks one organization's subscription to a plan: status, billing interval, the current period
 * bounds, trial end, cancellation details, usage counters and the external subscription id. Create
 * chooses the period end from the plan type and queues SubscriptionCreatedEvent. The remaining
 * methods overwrite status or period fields, stamp UpdatedAt, and in several cases queue an event.
 * CalculatePeriodEnd is shared by Create and Renew, and IsActive and InTrial derive their answers
 * from Status and TrialEndDate each time they are read.
 */
using System;
using System.Collections.Generic;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.Entities;

public class OrganizationSubscription : BaseEntity, ITenantEntity
{
    /// <summary>
    /// OrganizationId has a public setter, unlike every other property here.
    /// </summary>
    public Guid OrganizationId { get; set; }

    // Navigation property - REAL relationship
    public virtual Organization Organization { get; private set; } = null!;

    public Guid SubscriptionPlanId { get; private set; }
    public virtual SubscriptionPlan Plan { get; private set; } = null!;

    public string? StripeSubscriptionId { get; private set; }
    public SubscriptionStatus Status { get; private set; }
    public BillingInterval BillingInterval { get; private set; }

    /// <summary>
    /// CurrentUsage is replaced as a whole, by UpdateUsage or by Renew, never modified in place
    /// here.
    /// </summary>
    public UsageMetrics CurrentUsage { get; private set; } = new();

    public DateTime CurrentPeriodStart { get; private set; }
    public DateTime CurrentPeriodEnd { get; private set; }
    public DateTime? TrialEndDate { get; private set; }
    public DateTime? CancelledAt { get; private set; }
    public string? CancellationReason { get; private set; }

    public Dictionary<string, object?> Metadata { get; private set; } = new();

    private OrganizationSubscription() { }

    public static OrganizationSubscription Create(
        Guid organizationId,
        Guid subscriptionPlanId,
        BillingInterval billingInterval,
        DateTime? trialEndDate = null,
        PlanType planType = PlanType.Paid)
    {
        // For lifetime plans, set period end to far future
        DateTime periodEnd;
        // FreeLimited and Lifetime plans get DateTime.MaxValue and have any trial date dropped.
        // TimedTrial needs a trial date, which becomes the period end. Every other plan type uses
        // the billing interval.
        if (planType == PlanType.FreeLimited || planType == PlanType.Lifetime)
        {
            periodEnd = DateTime.MaxValue; // Effectively never renews
        }
        else if (planType == PlanType.TimedTrial)
        {
            if (!trialEndDate.HasValue)
                throw new ArgumentException("Timed trial plans must have a trial end date", nameof(trialEndDate));
            periodEnd = trialEndDate.Value;
        }
        else
        {
            periodEnd = CalculatePeriodEnd(DateTime.UtcNow, billingInterval);
        }

        // A Paid plan given a trial date starts as Trialing, but its period end still comes from
        // the billing interval.
        DateTime? effectiveTrialEnd = planType == PlanType.FreeLimited || planType == PlanType.Lifetime ? null : trialEndDate;

        var subscription = new OrganizationSubscription
        {
            OrganizationId = organizationId,
            SubscriptionPlanId = subscriptionPlanId,
            BillingInterval = billingInterval,
            Status = effectiveTrialEnd == null ? SubscriptionStatus.Active : SubscriptionStatus.Trialing,
            CurrentPeriodStart = DateTime.UtcNow,
            CurrentPeriodEnd = periodEnd,
            TrialEndDate = effectiveTrialEnd,
            CreatedAt = DateTime.UtcNow
        };

        // The event carries only the two ids, not the entity.
        subscription.AddDomainEvent(new SubscriptionCreatedEvent(
            subscription.Id,
            subscription.OrganizationId));

        return subscription;
    }

    /// <summary>
    /// Sets Active whatever the previous status was.
    /// </summary>
    public void Activate(string stripeSubscriptionId)
    {
        StripeSubscriptionId = stripeSubscriptionId;
        Status = SubscriptionStatus.Active;
        UpdatedAt = DateTime.UtcNow;

        AddDomainEvent(new SubscriptionActivatedEvent(this));
    }

    /// <summary>
    /// Has the same effect as UpdateStripeSubscriptionId: it changes only the id and UpdatedAt,
    /// with no status change and no event.
    /// </summary>
    public void SetStripeSubscriptionId(string stripeSubscriptionId)
    {
        StripeSubscriptionId = stripeSubscriptionId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Renew()
    {
        // The new period starts where the old one ended, so periods stay back to back however late
        // Renew is called. It uses the current BillingInterval, so a ChangeBillingInterval call
        // takes effect at the next renewal.
        CurrentPeriodStart = CurrentPeriodEnd;
        CurrentPeriodEnd = CalculatePeriodEnd(CurrentPeriodStart, BillingInterval);
        CurrentUsage = new UsageMetrics(); // Reset usage for new period
        UpdatedAt = DateTime.UtcNow;

        AddDomainEvent(new SubscriptionRenewedEvent(this));
    }

    public void Cancel(string? reason = null, bool immediate = false)
    {
        // The current status is not checked; a non-immediate cancel always ends up as
        // PendingCancellation.
        Status = immediate ? SubscriptionStatus.Cancelled : SubscriptionStatus.PendingCancellation;
        CancelledAt = DateTime.UtcNow;
        CancellationReason = reason;
        UpdatedAt = DateTime.UtcNow;

        AddDomainEvent(new SubscriptionCancelledEvent(this, immediate));
    }

    public void Pause()
    {
        Status = SubscriptionStatus.Paused;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateStripeSubscriptionId(string stripeSubscriptionId)
    {
        StripeSubscriptionId = stripeSubscriptionId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ChangePlan(Guid newPlanId)
    {
        // Only the id changes; the Plan navigation is not updated here.
        SubscriptionPlanId = newPlanId;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new NorraTia.Domain.Events.SubscriptionPlanChangedEvent(this, newPlanId));
    }

    public void ChangeBillingInterval(BillingInterval newInterval)
    {
        BillingInterval = newInterval;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new NorraTia.Domain.Events.SubscriptionBillingIntervalChangedEvent(this, newInterval));
    }

    public void UpdateFromStripe(SubscriptionStatus status, DateTime currentPeriodEnd)
    {
        // No event is raised, and CurrentPeriodStart is left as it was.
        Status = status;
        CurrentPeriodEnd = currentPeriodEnd;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkPastDue()
    {
        // Same status change as MarkAsPastDue, but without an event.
        Status = SubscriptionStatus.PastDue;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Resume()
    {
        // Unlike Reactivate, CancelledAt and CancellationReason are kept and no event is raised.
        Status = SubscriptionStatus.Active;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateUsage(UsageMetrics usage)
    {
        CurrentUsage = usage;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// PendingCancellation, PastDue and Paused all count as inactive.
    /// </summary>
    public bool IsActive => Status == SubscriptionStatus.Active ||
                           Status == SubscriptionStatus.Trialing;

    /// <summary>
    /// A subscription still marked Trialing after its trial end has passed reports false here,
    /// although its Status does not change.
    /// </summary>
    public bool InTrial => Status == SubscriptionStatus.Trialing &&
                          TrialEndDate.HasValue &&
                          TrialEndDate.Value > DateTime.UtcNow;

    private static DateTime CalculatePeriodEnd(DateTime start, BillingInterval interval)
    {
        // AddMonths clamps to the last valid day of the target month. Any interval other than
        // Monthly or Annual throws.
        return interval switch
        {
            BillingInterval.Monthly => start.AddMonths(1),
            BillingInterval.Annual => start.AddYears(1),
            _ => throw new ArgumentException("Invalid billing interval")
        };
    }

    public void UpdateStatus(SubscriptionStatus newStatus)
    {
        Status = newStatus;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new SubscriptionStatusUpdatedEvent(this, newStatus));
    }

    public void UpdateBillingPeriod(BillingInterval newInterval, DateTime newPeriodStart, DateTime newPeriodEnd)
    {
        BillingInterval = newInterval;
        CurrentPeriodStart = newPeriodStart;
        CurrentPeriodEnd = newPeriodEnd;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new SubscriptionBillingPeriodUpdatedEvent(this, newInterval));
    }

    public void ScheduleCancellation(string? reason = null)
    {
        // Unlike Cancel, this leaves CancelledAt unset.
        Status = SubscriptionStatus.PendingCancellation;
        CancellationReason = reason;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new SubscriptionCancellationScheduledEvent(this));
    }

    public void MarkAsPastDue()
    {
        Status = SubscriptionStatus.PastDue;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new SubscriptionStatusUpdatedEvent(this, SubscriptionStatus.PastDue));
    }

    public void Reactivate()
    {
        Status = SubscriptionStatus.Active;
        CancelledAt = null;
        CancellationReason = null;
        UpdatedAt = DateTime.UtcNow;
        AddDomainEvent(new SubscriptionStatusUpdatedEvent(this, SubscriptionStatus.Active));
    }
}
