/*
 * Moves organization subscriptions whose trial has ended out of the Trialing status. HandleAsync
 * loads every non-deleted trialing subscription whose TrialEndDate is in the past and routes each
 * one. Free and lifetime plans become Active. Those with a Stripe subscription id are converted to
 * paid. The rest move to a free plan of the same tier or, when no such plan exists, are marked
 * Expired. Each path saves changes before any notification email, and all outcomes are tallied in
 * a ProcessExpiredTrialsResult.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Subscriptions;

public class ProcessExpiredTrialsCommandHandler : ICommandHandler<ProcessExpiredTrialsCommand, ProcessExpiredTrialsResult>
{
    /// <summary>
    /// Loaded subscriptions are changed in place and then saved through this context, so the
    /// handler relies on it tracking the entities its query returns.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly IEmailService _emailService;
    private readonly ILogger<ProcessExpiredTrialsCommandHandler> _logger;

    public ProcessExpiredTrialsCommandHandler(
        IApplicationDbContext context,
        IEmailService emailService,
        ILogger<ProcessExpiredTrialsCommandHandler> logger)
    {
        _context = context;
        _emailService = emailService;
        _logger = logger;
    }

    public async Task<ProcessExpiredTrialsResult> HandleAsync(ProcessExpiredTrialsCommand command, CancellationToken cancellationToken = default)
    {
        // Success starts true and only the outer catch sets it false; a failure on a single
        // subscription is counted in Errors while Success stays true.
        var result = new ProcessExpiredTrialsResult { Success = true };

        try
        {
            _logger.LogInformation("Starting expired trials processing");

            // IgnoreQueryFilters turns off any global query filters on the model, so the DeletedAt
            // == null condition is written out here. The comparison is strict, so a trial ending
            // at exactly the current UTC time is not picked up yet.
            var expiredTrials = await _context.OrganizationSubscriptions
                .IgnoreQueryFilters()
                .Include(s => s.Plan)
                .Include(s => s.Organization)
                .Where(s => s.Status == SubscriptionStatus.Trialing
                    && s.TrialEndDate.HasValue
                    && s.TrialEndDate.Value < DateTime.UtcNow
                    && s.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // With nothing to process, the result comes back with Success true and every counter
            // at zero.
            if (expiredTrials.Count == 0)
            {
                _logger.LogInformation("No expired trials found");
                return result;
            }

            _logger.LogInformation("Found {Count} expired trial(s) to process", expiredTrials.Count);

            foreach (var subscription in expiredTrials)
            {
                // Each subscription has its own try, so one failure is logged, counted in Errors
                // and does not stop the rest. Every branch saves before moving on, so
                // subscriptions already handled stay saved.
                try
                {
                    _logger.LogInformation(
                        "Processing expired trial for organization {OrgId} ({OrgName}) - Plan: {PlanName}, Trial ended: {TrialEnd}",
                        subscription.OrganizationId,
                        subscription.Organization?.Name ?? "Unknown",
                        subscription.Plan?.Name ?? "Unknown",
                        subscription.TrialEndDate);

                    // Free and lifetime plan trials are simply reactivated
                    if (subscription.Plan?.PlanType == PlanType.Free || subscription.Plan?.PlanType == PlanType.Lifetime)
                    {
                        _logger.LogInformation(
                            "Reactivating free/lifetime plan trial for organization {OrgId} - Plan: {PlanName}",
                            subscription.OrganizationId, subscription.Plan?.Name);

                        // Status and billing period are set and saved directly here rather than
                        // through a helper, and no email is sent on this path.
                        subscription.UpdateStatus(SubscriptionStatus.Active);
                        subscription.UpdateBillingPeriod(
                            BillingInterval.Monthly,
                            DateTime.UtcNow,
                            DateTime.MaxValue); // Free/lifetime never ends
                        await _context.SaveChangesAsync(cancellationToken);

                        // This path is counted under DowngradedToFree even though the subscription
                        // keeps its plan.
                        result.DowngradedToFree++;
                        result.TrialsProcessed++;
                        continue;
                    }

                    // A non-empty StripeSubscriptionId selects the paid path; a null or empty id
                    // falls through to the free-plan lookup.
                    if (!string.IsNullOrEmpty(subscription.StripeSubscriptionId))
                    {
                        await ConvertToPaidAsync(subscription, cancellationToken);
                        result.ConvertedToPaid++;
                    }
                    else
                    {
                        // Plan is dereferenced with the null-forgiving operator; if Plan was not
                        // loaded, the resulting exception is caught below and counted in Errors.
                        var freePlan = await FindFreePlanForTierAsync(subscription.Plan!.Tier, cancellationToken);

                        if (freePlan != null)
                        {
                            await DowngradeToFreeAsync(subscription, freePlan, cancellationToken);
                            result.DowngradedToFree++;
                        }
                        else
                        {
                            await MarkAsExpiredAsync(subscription, cancellationToken);
                            result.MarkedExpired++;
                        }
                    }

                    // Reached only when the chosen branch finished without throwing, so
                    // TrialsProcessed excludes failed subscriptions.
                    result.TrialsProcessed++;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error processing expired trial for organization {OrgId}", subscription.OrganizationId);
                    result.Errors++;
                }
            }

            _logger.LogInformation(
                "Expired trials processing complete: {Processed} processed ({Converted} converted to paid, {Downgraded} downgraded to free, {Expired} marked expired)",
                result.TrialsProcessed, result.ConvertedToPaid, result.DowngradedToFree, result.MarkedExpired);

            return result;
        }
        catch (Exception ex)
        {
            // Reached when the query or logging outside the per-subscription try throws; the
            // counters keep whatever was tallied before the failure.
            _logger.LogError(ex, "Fatal error processing expired trials");
            result.Success = false;
            result.ErrorMessage = ex.Message;
            return result;
        }
    }

    private async Task ConvertToPaidAsync(OrganizationSubscription subscription, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Converting trial to paid subscription for organization {OrgId}",
            subscription.OrganizationId);

        subscription.UpdateStatus(SubscriptionStatus.Active);

        var now = DateTime.UtcNow;
        // Any interval other than Monthly is treated as yearly. Example: a now of 31 January gives
        // 28 or 29 February, because AddMonths clamps to the last day of the month.
        var newPeriodEnd = subscription.BillingInterval == BillingInterval.Monthly
            ? now.AddMonths(1)
            : now.AddYears(1);
        subscription.UpdateBillingPeriod(subscription.BillingInterval, now, newPeriodEnd);
        // Saving before the email means a mail failure cannot undo the conversion, since the email
        // helper swallows its own exceptions.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Successfully converted trial to paid subscription for organization {OrgId}",
            subscription.OrganizationId);

        await SendTrialConversionEmailAsync(subscription, newPeriodEnd, cancellationToken);
    }

    private async Task DowngradeToFreeAsync(
        OrganizationSubscription subscription,
        SubscriptionPlan freePlan,
        CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Downgrading trial to free plan for organization {OrgId}: {OldPlan} → {NewPlan}",
            subscription.OrganizationId, subscription.Plan?.Name, freePlan.Name);

        // Read before ChangePlan so the email names the trial plan, whatever ChangePlan does to
        // the loaded Plan reference.
        var trialPlanName = subscription.Plan?.Name ?? "Unknown Plan";

        subscription.ChangePlan(freePlan.Id);
        subscription.UpdateStatus(SubscriptionStatus.Active);
        // The free plan gets an open-ended monthly period ending at DateTime.MaxValue, the same as
        // the free/lifetime branch in HandleAsync.
        subscription.UpdateBillingPeriod(
            BillingInterval.Monthly,
            DateTime.UtcNow,
            DateTime.MaxValue);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Successfully downgraded to free plan for organization {OrgId}",
            subscription.OrganizationId);

        await SendTrialDowngradeEmailAsync(subscription, trialPlanName, freePlan, cancellationToken);
    }

    private async Task MarkAsExpiredAsync(OrganizationSubscription subscription, CancellationToken cancellationToken)
    {
        _logger.LogWarning(
            "No free plan found for tier {Tier}, marking subscription as expired for organization {OrgId}",
            subscription.Plan?.Tier, subscription.OrganizationId);

        var planName = subscription.Plan?.Name ?? "Unknown Plan";
        // HandleAsync only passes subscriptions whose TrialEndDate has a value, so the UtcNow
        // fallback does not apply on that path.
        var trialEndDate = subscription.TrialEndDate ?? DateTime.UtcNow;

        // Only the status changes; the plan and billing period are left as they were.
        subscription.UpdateStatus(SubscriptionStatus.Expired);
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Marked subscription as expired for organization {OrgId}",
            subscription.OrganizationId);

        await SendTrialExpiredEmailAsync(subscription, planName, trialEndDate, cancellationToken);
    }

    private async Task<SubscriptionPlan?> FindFreePlanForTierAsync(SubscriptionTier tier, CancellationToken cancellationToken)
    {
        // Deleted plans are excluded by hand because query filters are ignored. With several
        // matching free plans, no ordering is applied, so the database decides which one comes
        // first.
        return await _context.SubscriptionPlans
            .IgnoreQueryFilters()
            .Where(p => p.Tier == tier
                && p.PlanType == PlanType.Free
                && p.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken);
    }

    private async Task SendTrialConversionEmailAsync(
        OrganizationSubscription subscription,
        DateTime newPeriodEnd,
        CancellationToken cancellationToken)
    {
        try
        {
            // Without an organization email the method returns quietly: nothing is sent and
            // nothing is logged.
            var organizationEmail = subscription.Organization?.Email;
            if (string.IsNullOrEmpty(organizationEmail))
            {
                return;
            }

            var billingInterval = subscription.BillingInterval == BillingInterval.Monthly
                ? "Monthly"
                : "Annual";

            // The amount is in cents. With no Plan loaded, fixed fallback amounts are used.
            // Otherwise it is the monthly price, or the annual price, which falls back to twelve
            // monthly prices when AnnualPriceCents is null. Example: MonthlyPriceCents 1000 with
            // no annual price gives 12000.
            var amount = subscription.Plan == null
                ? subscription.BillingInterval == BillingInterval.Monthly ? 1999 : 19999
                : subscription.BillingInterval == BillingInterval.Monthly
                    ? subscription.Plan.MonthlyPriceCents
                    : subscription.Plan.AnnualPriceCents ?? (subscription.Plan.MonthlyPriceCents * 12);

            // Cents become dollars with two decimals: 1999 / 100.0 = 19.99 gives "$19.99". F2 uses
            // the current culture's decimal separator.
            var amountFormatted = $"${(amount / 100.0):F2}";

            await _emailService.SendTrialConvertedToPaidEmailAsync(
                organizationEmail,
                subscription.Plan?.Name ?? "Unknown Plan",
                billingInterval,
                newPeriodEnd,
                amountFormatted,
                cancellationToken);

            _logger.LogInformation(
                "Email sent to {Email} for trial conversion (Org {OrgId})",
                organizationEmail, subscription.OrganizationId);
        }
        catch (Exception ex)
        {
            // Any exception from sending is logged as a warning and swallowed, so it never reaches
            // the Errors count in HandleAsync and the saved conversion stands.
            _logger.LogWarning(ex,
                "Failed to send trial conversion email for organization {OrgId}",
                subscription.OrganizationId);
        }
    }

    private async Task SendTrialDowngradeEmailAsync(
        OrganizationSubscription subscription,
        string trialPlanName,
        SubscriptionPlan freePlan,
        CancellationToken cancellationToken)
    {
        try
        {
            var organizationEmail = subscription.Organization?.Email;
            if (string.IsNullOrEmpty(organizationEmail))
            {
                return;
            }

            // When Features is null or has no MaxInventoryItems, the email reports 25 as the item
            // limit.
            var itemLimit = freePlan.Features?.MaxInventoryItems ?? 25;

            await _emailService.SendTrialDowngradedToFreeEmailAsync(
                organizationEmail,
                trialPlanName,
                freePlan.Name,
                itemLimit,
                cancellationToken);

            _logger.LogInformation(
                "Email sent to {Email} for trial downgrade to free (Org {OrgId})",
                organizationEmail, subscription.OrganizationId);
        }
        catch (Exception ex)
        {
            // Swallowed as in the conversion email, so the downgrade already saved remains in
            // effect.
            _logger.LogWarning(ex,
                "Failed to send trial downgrade email for organization {OrgId}",
                subscription.OrganizationId);
        }
    }

    private async Task SendTrialExpiredEmailAsync(
        OrganizationSubscription subscription,
        string planName,
        DateTime trialEndDate,
        CancellationToken cancellationToken)
    {
        try
        {
            var organizationEmail = subscription.Organization?.Email;
            if (string.IsNullOrEmpty(organizationEmail))
            {
                return;
            }

            // planName and trialEndDate arrive from MarkAsExpiredAsync with their fallbacks
            // already applied.
            await _emailService.SendTrialExpiredEmailAsync(
                organizationEmail,
                planName,
                trialEndDate,
                cancellationToken);

            _logger.LogInformation(
                "Email sent to {Email} for trial expiration (Org {OrgId})",
                organizationEmail, subscription.OrganizationId);
        }
        catch (Exception ex)
        {
            // Swallowed as in the other email helpers, so the Expired status already saved is
            // kept.
            _logger.LogWarning(ex,
                "Failed to send trial expired email for organization {OrgId}",
                subscription.OrganizationId);
        }
    }
}
