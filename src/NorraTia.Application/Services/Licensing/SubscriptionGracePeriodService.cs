/*
 * Maps a subscription to a GracePeriodState that says whether it counts as paid, which warning or
 * lock status to report and whether desktop access is allowed. ComputeState handles a missing
 * subscription and free plans first, then picks a helper by subscription status. The past-expiry
 * paths all funnel into ComputeGraceFromExpiry, which sorts the time since an expiry date into
 * Active, Grace or Locked. The class keeps no state between calls and reads the UTC clock on each
 * call.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Licensing;

/// <summary>
/// Computes the effective access state for a subscription, factoring
/// in warning and grace periods per SERVER_CLIENT_TIER_MODEL.md.
///
/// State machine:
/// - Active     (paid, not near expiry): access granted
/// - Warning    (&lt;5 days expiry)       : banner shown, access granted
/// - Grace      (0-5 days past expiry): blocking modal, access granted
/// - Locked     (&gt;5 days past expiry)  : blocking modal, access denied
/// </summary>
public sealed class SubscriptionGracePeriodService : ISubscriptionGracePeriodService
{
    /// <summary>
    /// Days before the end date during which a still-valid subscription reports "Warning" instead
    /// of its normal status.
    /// </summary>
    private const int WarningDays = 5;
    /// <summary>
    /// Days after expiry during which access is still allowed; past this the state is Locked.
    /// </summary>
    private const int GraceDays = 5;

    /// <summary>
    /// Any status without a case in the switch falls through to a Locked result that keeps the
    /// plan's tier name.
    /// </summary>
    public GracePeriodState ComputeState(OrganizationSubscription? subscription)
    {
        if (subscription == null)
        {
            return new GracePeriodState
            {
                IsPaid = false,
                IsLocked = true,
                DesktopAccessAllowed = false,
                EffectiveStatus = "None",
                Tier = "Free"
            };
        }

        // A free plan is the free tier whatever its status: unpaid and locked, as with no row.
        if (subscription.Plan?.PlanType is PlanType.FreeLimited or PlanType.Free)
            return ComputeState(null);

        // Tier is the enum member name of the plan's tier, or "Free" when the plan is missing.
        var tier = subscription.Plan?.Tier.ToString() ?? "Free";
        var now = DateTime.UtcNow;

        return subscription.Status switch
        {
            SubscriptionStatus.Active => ComputeActiveState(subscription, tier, now),
            SubscriptionStatus.Trialing => ComputeTrialingState(subscription, tier, now),
            SubscriptionStatus.PendingCancellation => ComputePendingCancellationState(subscription, tier, now),
            SubscriptionStatus.PastDue => ComputePastDueState(subscription, tier, now),
            SubscriptionStatus.Cancelled => ComputeCancelledState(subscription, tier, now),
            SubscriptionStatus.Expired => ComputeExpiredState(subscription, tier, now),
            _ => new GracePeriodState
            {
                IsPaid = false,
                IsLocked = true,
                DesktopAccessAllowed = false,
                EffectiveStatus = "Locked",
                Tier = tier
            }
        };
    }

    private static GracePeriodState ComputeActiveState(OrganizationSubscription sub, string tier, DateTime now)
    {
        // TotalDays is fractional, so 4.5 days left falls inside the warning window while 5.5 does
        // not.
        var daysUntilExpiry = (sub.CurrentPeriodEnd - now).TotalDays;
        // A period end that has already passed gives zero or fewer days, so this path reports
        // Active and not Warning or Grace.
        var inWarning = daysUntilExpiry <= WarningDays && daysUntilExpiry > 0;

        return new GracePeriodState
        {
            IsPaid = true,
            IsInWarningPeriod = inWarning,
            DesktopAccessAllowed = true,
            EffectiveStatus = inWarning ? "Warning" : "Active",
            ExpiresAt = sub.CurrentPeriodEnd,
            Tier = tier
        };
    }

    private static GracePeriodState ComputeTrialingState(OrganizationSubscription sub, string tier, DateTime now)
    {
        // With no trial end date, the current period end stands in as the trial end.
        var trialEnd = sub.TrialEndDate ?? sub.CurrentPeriodEnd;
        // Once the trial end has passed, the same grace rules as a lapsed paid period apply,
        // counted from the trial end.
        if (now > trialEnd)
        {
            return ComputeGraceFromExpiry(trialEnd, tier, trialEnd);
        }

        // No lower bound is needed here because the check above already guarantees the trial end
        // is not in the past.
        var inWarning = (trialEnd - now).TotalDays <= WarningDays;
        return new GracePeriodState
        {
            IsPaid = true,
            IsInWarningPeriod = inWarning,
            DesktopAccessAllowed = true,
            EffectiveStatus = inWarning ? "Warning" : "Trialing",
            TrialEndsAt = trialEnd,
            ExpiresAt = trialEnd,
            Tier = tier
        };
    }

    private static GracePeriodState ComputePendingCancellationState(OrganizationSubscription sub, string tier, DateTime now)
    {
        if (now > sub.CurrentPeriodEnd)
        {
            // Past the period end, the cancellation has taken effect, so grace is counted from the
            // period end.
            return ComputeGraceFromExpiry(sub.CurrentPeriodEnd, tier, sub.CurrentPeriodEnd);
        }

        var inWarning = (sub.CurrentPeriodEnd - now).TotalDays <= WarningDays;
        return new GracePeriodState
        {
            IsPaid = true,
            IsInWarningPeriod = inWarning,
            DesktopAccessAllowed = true,
            EffectiveStatus = inWarning ? "Warning" : "Active",
            ExpiresAt = sub.CurrentPeriodEnd,
            Tier = tier
        };
    }

    private static GracePeriodState ComputePastDueState(OrganizationSubscription sub, string tier, DateTime now)
    {
        // PastDue is already past the current period; check grace from CurrentPeriodEnd
        return ComputeGraceFromExpiry(sub.CurrentPeriodEnd, tier, sub.CurrentPeriodEnd);
    }

    private static GracePeriodState ComputeCancelledState(OrganizationSubscription sub, string tier, DateTime now)
    {
        // When a cancellation time is recorded, grace counts from it, while ExpiresAt still
        // reports the period end.
        var expiryDate = sub.CancelledAt ?? sub.CurrentPeriodEnd;
        return ComputeGraceFromExpiry(expiryDate, tier, sub.CurrentPeriodEnd);
    }

    private static GracePeriodState ComputeExpiredState(OrganizationSubscription sub, string tier, DateTime now)
    {
        return ComputeGraceFromExpiry(sub.CurrentPeriodEnd, tier, sub.CurrentPeriodEnd);
    }

    /// <summary>
    /// Compute state based on days past expiry.
    /// 0-5 days: Grace (blocking modal, desktop still works)
    /// &gt;5 days: Locked (full lock, desktop unusable)
    /// </summary>
    private static GracePeriodState ComputeGraceFromExpiry(DateTime expiryDate, string tier, DateTime periodEnd)
    {
        // Reads the clock again instead of taking the caller's time, so the two readings can
        // differ slightly.
        var daysPastExpiry = (DateTime.UtcNow - expiryDate).TotalDays;

        // A zero or negative value means the expiry has not passed yet.
        if (daysPastExpiry <= 0)
        {
            // Not yet expired; return Active state
            return new GracePeriodState
            {
                IsPaid = true,
                DesktopAccessAllowed = true,
                EffectiveStatus = "Active",
                ExpiresAt = periodEnd,
                Tier = tier
            };
        }

        if (daysPastExpiry <= GraceDays)
        {
            // Rounds partial days up. For example, 1.2 days past gives 5 − 1.2 = 3.8, reported as
            // 4, and exactly 5 days past gives 0.
            var daysRemaining = (int)Math.Ceiling(GraceDays - daysPastExpiry);
            return new GracePeriodState
            {
                IsPaid = false,
                IsInGracePeriod = true,
                DesktopAccessAllowed = true, // Grace still allows desktop use
                GraceDaysRemaining = daysRemaining,
                EffectiveStatus = "Grace",
                ExpiresAt = periodEnd,
                Tier = tier
            };
        }

        // More than five days past expiry, the subscription is locked and desktop access is
        // refused.
        return new GracePeriodState
        {
            IsPaid = false,
            IsLocked = true,
            DesktopAccessAllowed = false,
            EffectiveStatus = "Locked",
            ExpiresAt = periodEnd,
            Tier = tier
        };
    }
}
