/*
 * Finds trial subscriptions whose trial end date has passed and resolves each one. Those with a
 * Stripe subscription id become Active with a new billing period. The others move to a free plan
 * of the same tier, or are set to Expired when no such plan exists. ExecuteAsync loads every due
 * subscription and sends each one to one of three private handlers, while
 * ProcessSingleOrganizationAsync applies the same branching to one organization. Each handler
 * saves through the shared context before it sends its email, so a failed email is logged and
 * never undoes the saved change.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Jobs;

/// <summary>
/// Relies on the injected context for both reads and writes, so every handler's SaveChangesAsync
/// commits whatever the context is tracking at that moment.
/// </summary>
public class ProcessExpiredTrialsJob
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ProcessExpiredTrialsJob> _logger;
    /// <summary>
    /// Called only after a handler has saved, and each call is wrapped so that its exceptions turn
    /// into warnings.
    /// </summary>
    private readonly IEmailService _emailService;

    public ProcessExpiredTrialsJob(
        IApplicationDbContext context,
        ILogger<ProcessExpiredTrialsJob> logger,
        IEmailService emailService)
    {
        _context = context;
        _logger = logger;
        _emailService = emailService;
    }

    /// <summary>
    /// Processes all expired trials and either convert to paid or downgrade to free plan
    /// </summary>
    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // Failures outside the per-subscription loop, such as the initial query, are logged and
        // then rethrown so the caller sees the job fail.
        try
        {
            _logger.LogInformation("Starting expired trials processing");

            // Get all active subscriptions with trial status and expired trial end dates
            var expiredTrials = await _context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .Include(s => s.Plan)
                .Include(s => s.Organization)
                .Where(s => s.Status == SubscriptionStatus.Trial &&
                           s.TrialEndDate.HasValue &&
                           s.TrialEndDate.Value < DateTime.UtcNow &&
                           s.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // The query above bypasses global query filters, so soft-deleted rows are excluded by
            // the explicit DeletedAt check. It uses a strict less-than against the current UTC
            // time, so a trial ending exactly now waits for a later run. An empty result only logs
            // and returns.
            if (!expiredTrials.Any())
            {
                _logger.LogInformation("No expired trials found");
                return;
            }

            _logger.LogInformation("Found {Count} expired trial(s) to process", expiredTrials.Count);

            // processedCount rises only when a handler completes without throwing, so it always
            // equals the sum of the three outcome counters. For example, if five trials are found
            // and one throws, the summary reports four processed.
            int processedCount = 0;
            int convertedToPaidCount = 0;
            int downgradedToFreeCount = 0;
            int expiredCount = 0;

            foreach (var subscription in expiredTrials)
            {
                // A per-subscription try keeps one failing organization from stopping the rest of
                // the batch.
                try
                {
                    // Organization and Plan are null-checked only for logging here, while the
                    // free-plan branch below dereferences Plan.Tier directly.
                    _logger.LogInformation(
                        "Processing expired trial for organization {OrgId} ({OrgName}) - Plan: {PlanName}, Trial ended: {TrialEnd}",
                        subscription.OrganizationId,
                        subscription.Organization?.Name ?? "Unknown",
                        subscription.Plan?.Name ?? "Unknown",
                        subscription.TrialEndDate);

                    // Check if payment method exists (StripeSubscriptionId present)
                    if (!string.IsNullOrEmpty(subscription.StripeSubscriptionId))
                    {
                        // Convert to paid subscription
                        await ConvertToPaidAsync(subscription, cancellationToken);
                        // Incremented only after ConvertToPaidAsync returns, so a failed save
                        // leaves the counter unchanged.
                        convertedToPaidCount++;
                    }
                    else
                    {
                        // No payment method - downgrade to free plan
                        // Find appropriate free plan for the organization's current tier
                        var freePlan = await FindFreePlanForTier(subscription.Plan.Tier, cancellationToken);

                        // A null result means no undeleted free plan exists for this tier, which
                        // leads to the Expired fallback instead of a plan change.
                        if (freePlan != null)
                        {
                            await DowngradeToFreeAsync(subscription, freePlan, cancellationToken);
                            downgradedToFreeCount++;
                        }
                        else
                        {
                            // No free plan found for the tier - mark as expired
                            await MarkAsExpiredAsync(subscription, cancellationToken);
                            expiredCount++;
                        }
                    }

                    processedCount++;
                }
                catch (Exception ex)
                {
                    // The exception is logged with the organization id and swallowed, and the
                    // counters for this subscription are not incremented.
                    _logger.LogError(ex,
                        "Error processing expired trial for organization {OrgId}",
                        subscription.OrganizationId);
                    // Continue processing other subscriptions even if one fails
                }
            }

            // Logged only when the outer query succeeded, after every subscription has been
            // attempted.
            _logger.LogInformation(
                "Expired trials processing complete: {Processed} processed ({Converted} converted to paid, {Downgraded} downgraded to free, {Expired} marked expired)",
                processedCount,
                convertedToPaidCount,
                downgradedToFreeCount,
                expiredCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in expired trials processing job");
            throw;
        }
    }

    /// <summary>
    /// Converts a trial subscription to a paid subscription
    /// </summary>
    private async Task ConvertToPaidAsync(
        OrganizationSubscription subscription,
        CancellationToken cancellationToken)
    {
        // The subscription keeps its plan and its existing billing interval, and only the status
        // and period dates change.
        _logger.LogInformation(
            "Converting trial to paid subscription for organization {OrgId}",
            subscription.OrganizationId);

        // Update status to Active
        subscription.UpdateStatus(SubscriptionStatus.Active);

        // Set new billing period from now
        var now = DateTime.UtcNow;
        // Monthly gives one month from now, and any other interval value gives one year. AddMonths
        // clamps to the last day of a shorter month.
        var newPeriodEnd = subscription.BillingInterval == BillingInterval.Monthly
            ? now.AddMonths(1)
            : now.AddYears(1);

        // Passes the unchanged interval back, so only the start (now) and end (newPeriodEnd) of
        // the period are reset.
        subscription.UpdateBillingPeriod(
            subscription.BillingInterval,
            now,
            newPeriodEnd);

        // Saved before the email is attempted, so the conversion persists even if notification
        // fails.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Successfully converted trial to paid subscription for organization {OrgId}",
            subscription.OrganizationId);

        // Send email notification
        try
        {
            // No email is sent when the organization is not loaded or has no address, and this
            // case is not logged.
            var organizationEmail = subscription.Organization?.Email;
            if (!string.IsNullOrEmpty(organizationEmail))
            {
                var billingInterval = subscription.BillingInterval == BillingInterval.Monthly ? "Monthly" : "Annual";
                // Uses the plan's monthly price in cents when the plan is loaded. Without a plan,
                // it falls back to a fixed cents value chosen by the billing interval.
                var monthlyAmount = subscription.Plan?.MonthlyPriceCents ?? (subscription.BillingInterval == BillingInterval.Monthly ? 1999 : 19999);
                // For a non-monthly subscription with a plan, it takes AnnualPriceCents, or twelve
                // times the monthly price if that is null. Otherwise it reuses monthlyAmount, so a
                // monthly subscription is billed its monthly figure. For example, an annual plan
                // with no annual price and 1000 monthly gives 12000.
                var annualAmount = subscription.Plan != null && subscription.BillingInterval != BillingInterval.Monthly
                    ? subscription.Plan.AnnualPriceCents ?? subscription.Plan.MonthlyPriceCents * 12
                    : monthlyAmount;

                // Converts cents to a dollar string with two decimals using floating division. For
                // example, 12000 becomes "$120.00".
                var amount = $"${(annualAmount / 100.0):F2}";

                await _emailService.SendTrialConvertedToPaidEmailAsync(
                    organizationEmail,
                    subscription.Plan?.Name ?? "Unknown Plan",
                    billingInterval,
                    newPeriodEnd,
                    amount,
                    cancellationToken);

                _logger.LogInformation(
                    "Email sent to {Email} for trial conversion (Org {OrgId})",
                    organizationEmail, subscription.OrganizationId);
            }
        }
        catch (Exception emailEx)
        {
            // Logged as a warning rather than an error, because the subscription change has
            // already been saved.
            _logger.LogWarning(
                emailEx,
                "Failed to send trial conversion email for organization {OrgId}",
                subscription.OrganizationId);
            // Don't fail the conversion if email fails
        }
    }

    /// <summary>
    /// Downgrades a trial subscription to a free plan
    /// </summary>
    private async Task DowngradeToFreeAsync(
        OrganizationSubscription subscription,
        SubscriptionPlan freePlan,
        CancellationToken cancellationToken)
    {
        // Logs the old plan name from the navigation property, which is read before ChangePlan
        // replaces the plan id.
        _logger.LogInformation(
            "Downgrading trial to free plan for organization {OrgId}: {OldPlan} → {NewPlan}",
            subscription.OrganizationId,
            subscription.Plan?.Name,
            freePlan.Name);

        // Capture trial plan name before changing to free plan (for email notification)
        var trialPlanName = subscription.Plan?.Name ?? "Unknown Plan";

        // Change plan to free plan
        subscription.ChangePlan(freePlan.Id);

        // Update status to Active (free plans are always active)
        subscription.UpdateStatus(SubscriptionStatus.Active);

        // Set billing period to never expire for free plans
        subscription.UpdateBillingPeriod(
            BillingInterval.Monthly,
            DateTime.UtcNow,
            DateTime.MaxValue);

        // One save commits the plan change, the Active status and the open-ended billing period
        // together.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Successfully downgraded to free plan for organization {OrgId}",
            subscription.OrganizationId);

        // Send email notification
        try
        {
            var organizationEmail = subscription.Organization?.Email;
            if (!string.IsNullOrEmpty(organizationEmail))
            {
                // Falls back to 25 when the free plan has no Features object or no
                // MaxInventoryItems value.
                var freeInventoryLimit = freePlan.Features?.MaxInventoryItems ?? 25;

                await _emailService.SendTrialDowngradedToFreeEmailAsync(
                    organizationEmail,
                    trialPlanName,
                    freePlan.Name,
                    freeInventoryLimit,
                    cancellationToken);

                _logger.LogInformation(
                    "Email sent to {Email} for trial downgrade to free (Org {OrgId})",
                    organizationEmail, subscription.OrganizationId);
            }
        }
        catch (Exception emailEx)
        {
            // The downgrade stays saved even when the email throws.
            _logger.LogWarning(
                emailEx,
                "Failed to send trial downgrade email for organization {OrgId}",
                subscription.OrganizationId);
            // Don't fail the downgrade if email fails
        }
    }

    /// <summary>
    /// Marks a trial subscription as expired (fallback when no free plan found)
    /// </summary>
    private async Task MarkAsExpiredAsync(
        OrganizationSubscription subscription,
        CancellationToken cancellationToken)
    {
        // Reached only when FindFreePlanForTier returned null for the subscription's tier.
        _logger.LogWarning(
            "No free plan found for tier {Tier}, marking subscription as expired for organization {OrgId}",
            subscription.Plan?.Tier,
            subscription.OrganizationId);

        // Capture plan name before expiring
        var planName = subscription.Plan?.Name ?? "Unknown Plan";
        // Both callers select only rows whose trial end date is set, so the fallback to the
        // current time is not reached through them.
        var trialEndDate = subscription.TrialEndDate ?? DateTime.UtcNow;

        // Only the status changes, and the plan and billing period stay as they were during the
        // trial.
        subscription.UpdateStatus(SubscriptionStatus.Expired);

        // Persisted before notification, in the same order as the other two handlers.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Marked subscription as expired for organization {OrgId}",
            subscription.OrganizationId);

        // Send email notification
        try
        {
            var organizationEmail = subscription.Organization?.Email;
            if (!string.IsNullOrEmpty(organizationEmail))
            {
                await _emailService.SendTrialExpiredEmailAsync(
                    organizationEmail,
                    planName,
                    trialEndDate,
                    cancellationToken);

                _logger.LogInformation(
                    "Email sent to {Email} for trial expiration (Org {OrgId})",
                    organizationEmail, subscription.OrganizationId);
            }
        }
        catch (Exception emailEx)
        {
            _logger.LogWarning(
                emailEx,
                "Failed to send trial expired email for organization {OrgId}",
                subscription.OrganizationId);
            // Don't fail the expiration if email fails
        }
    }

    /// <summary>
    /// Finds an appropriate free plan for the given subscription tier
    /// </summary>
    private async Task<SubscriptionPlan?> FindFreePlanForTier(
        SubscriptionTier tier,
        CancellationToken cancellationToken)
    {
        // Bypasses query filters and checks DeletedAt explicitly. There is no ordering, so if
        // several free plans share a tier, the database decides which one is returned.
        return await _context.SubscriptionPlans
            .IgnoreQueryFilters()
            .Where(p => p.Tier == tier && p.PlanType == PlanType.Free && p.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Manually processes a single organization's trial (useful for testing or manual triggers)
    /// </summary>
    public async Task ProcessSingleOrganizationAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        // Unlike the batch job, this method has no try/catch, so any handler exception propagates
        // to the caller.
        _logger.LogInformation("Manually processing trials for organization {OrgId}", organizationId);

        // The query does not compare the end date. If an organization has more than one matching
        // trial row, only the first one the database returns is handled.
        var subscription = await _context.OrganizationSubscriptions
            .IgnoreQueryFilters()
            .Include(s => s.Plan)
            .Include(s => s.Organization)
            .Where(s => s.OrganizationId == organizationId &&
                       s.Status == SubscriptionStatus.Trial &&
                       s.TrialEndDate != null &&
                       s.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);

        // An organization with no undeleted trial subscription is only logged, and nothing is
        // changed.
        if (subscription == null)
        {
            _logger.LogWarning("No active trial found for organization {OrgId}", organizationId);
            return;
        }

        // A trial ending later than now is left alone, while one ending exactly now is processed
        // here, whereas the batch query would skip it.
        if (subscription.TrialEndDate > DateTime.UtcNow)
        {
            _logger.LogInformation(
                "Trial for organization {OrgId} has not expired yet (expires {TrialEnd})",
                organizationId,
                subscription.TrialEndDate);
            return;
        }

        // Process the expired trial
        if (!string.IsNullOrEmpty(subscription.StripeSubscriptionId))
        {
            // Uses the same three-way branching as ExecuteAsync, but updates no counters.
            await ConvertToPaidAsync(subscription, cancellationToken);
        }
        else
        {
            // Plan is dereferenced without a null check, as in the batch path.
            var freePlan = await FindFreePlanForTier(subscription.Plan.Tier, cancellationToken);
            if (freePlan != null)
            {
                await DowngradeToFreeAsync(subscription, freePlan, cancellationToken);
            }
            else
            {
                await MarkAsExpiredAsync(subscription, cancellationToken);
            }
        }

        // Logged only when the chosen handler returned without throwing.
        _logger.LogInformation("Successfully processed trial for organization {OrgId}", organizationId);
    }
}
