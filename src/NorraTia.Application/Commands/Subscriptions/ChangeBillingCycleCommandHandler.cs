/*
 * Switches the current tenant's active or trial subscription between monthly and annual billing on
 * the same plan. Checks run in a fixed order: tenant present, a subscription found (the newest by
 * creation time), an interval that actually changes, annual pricing when moving to annual, and a
 * Stripe price ID for the target interval. Subscriptions without a Stripe ID are changed locally
 * only. Otherwise Stripe is updated first with the new price and metadata, and the local interval
 * is saved only after that call returns. Only the Stripe step is wrapped in try/catch.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Subscriptions;

public class ChangeBillingCycleCommand : ICommand<ChangeBillingCycleResult>
{
    /// <summary>
    /// Must differ from the subscription's current interval, or the handler rejects the request.
    /// </summary>
    public BillingInterval NewBillingInterval { get; set; }
}

/// <summary>
/// EffectiveDate is the stored period end for local-only changes and the current UTC time when
/// Stripe was updated. ProratedAmount is left null by this handler.
/// </summary>
public class ChangeBillingCycleResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public BillingInterval? NewBillingInterval { get; set; }
    public DateTime? EffectiveDate { get; set; }
    public decimal? ProratedAmount { get; set; }
}

public class ChangeBillingCycleCommandHandler : ICommandHandler<ChangeBillingCycleCommand, ChangeBillingCycleResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ILogger<ChangeBillingCycleCommandHandler> _logger;

    public ChangeBillingCycleCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ILogger<ChangeBillingCycleCommandHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<ChangeBillingCycleResult> HandleAsync(ChangeBillingCycleCommand command, CancellationToken cancellationToken)
    {
        // A missing tenant returns a failed result directly here instead of throwing.
        var organizationId = _context.CurrentTenantId;
        if (organizationId == null)
        {
            return new ChangeBillingCycleResult
            {
                Success = false,
                ErrorMessage = "Organization context not found"
            };
        }

        // Get current subscription
        var subscription = await _context.OrganizationSubscriptions
            .Include(s => s.Plan)
            .Where(s => s.OrganizationId == organizationId.Value &&
                       (s.Status == Domain.Enums.SubscriptionStatus.Active ||
                        s.Status == Domain.Enums.SubscriptionStatus.Trial))
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // If several active or trial subscriptions exist, the query above keeps the most recently
        // created one.
        if (subscription == null)
        {
            return new ChangeBillingCycleResult
            {
                Success = false,
                ErrorMessage = "No active subscription found"
            };
        }

        // This comparison runs before any pricing check, so asking for the current interval fails
        // even when its price is missing.
        if (subscription.BillingInterval == command.NewBillingInterval)
        {
            return new ChangeBillingCycleResult
            {
                Success = false,
                ErrorMessage = $"Already on {command.NewBillingInterval} billing cycle"
            };
        }

        // Check if plan has the required billing interval pricing
        if (command.NewBillingInterval == BillingInterval.Annual)
        {
            // Only a move to annual checks AnnualPriceCents. A move to monthly relies on the price
            // ID test below.
            if (!subscription.Plan.AnnualPriceCents.HasValue)
            {
                return new ChangeBillingCycleResult
                {
                    Success = false,
                    ErrorMessage = "Annual billing is not available for this plan"
                };
            }
        }

        // Determine the new price ID based on the billing interval
        var newPriceId = command.NewBillingInterval == BillingInterval.Annual
            ? subscription.Plan.StripeAnnualPriceId
            : subscription.Plan.StripeMonthlyPriceId;

        // For example, moving to Annual on a plan with AnnualPriceCents set but no
        // StripeAnnualPriceId passes the check above and stops here with an error log.
        if (string.IsNullOrEmpty(newPriceId))
        {
            _logger.LogError("No Stripe price ID configured for {BillingInterval} billing on plan {PlanId}",
                command.NewBillingInterval, subscription.SubscriptionPlanId);

            return new ChangeBillingCycleResult
            {
                Success = false,
                ErrorMessage = $"No {command.NewBillingInterval} price configured for this plan. Please contact support."
            };
        }

        // If there's no Stripe subscription ID, just update locally (for trial/test subscriptions)
        if (string.IsNullOrEmpty(subscription.StripeSubscriptionId))
        {
            // The Stripe call is skipped and the price ID found above goes unused.
            _logger.LogWarning("No Stripe subscription ID found for subscription {SubscriptionId}. Updating local only.",
                subscription.Id);

            // Update local subscription only (for test/trial users)
            subscription.ChangeBillingInterval(command.NewBillingInterval);
            // This save is outside any try/catch, so a failure here propagates to the caller
            // instead of becoming a result.
            await _context.SaveChangesAsync(cancellationToken);

            // EffectiveDate on this path is the stored CurrentPeriodEnd, while the Stripe path
            // reports the current time.
            return new ChangeBillingCycleResult
            {
                Success = true,
                NewBillingInterval = command.NewBillingInterval,
                EffectiveDate = subscription.CurrentPeriodEnd
            };
        }

        // Update Stripe subscription with new price
        try
        {
            _logger.LogInformation("Changing billing cycle for subscription {StripeSubscriptionId} from {OldInterval} to {NewInterval} with price {PriceId}",
                subscription.StripeSubscriptionId, subscription.BillingInterval, command.NewBillingInterval, newPriceId);

            // changed_at uses the round-trip "O" format, so the UTC timestamp is written with full
            // precision and a trailing Z.
            await _stripeService.UpdateSubscriptionAsync(
                subscription.StripeSubscriptionId,
                newPriceId,
                new Dictionary<string, string>
                {
                    ["billing_interval"] = command.NewBillingInterval.ToString(),
                    ["changed_at"] = DateTime.UtcNow.ToString("O"),
                    ["organization_id"] = organizationId.Value.ToString()
                },
                cancellationToken);

            _logger.LogInformation("Successfully updated Stripe subscription {StripeSubscriptionId} to {BillingInterval} billing",
                subscription.StripeSubscriptionId, command.NewBillingInterval);

            // Update only billing interval in our subscription
            subscription.ChangeBillingInterval(command.NewBillingInterval);
            // Only the interval changes locally; plan and period dates are left as they are.
            await _context.SaveChangesAsync(cancellationToken);

            return new ChangeBillingCycleResult
            {
                Success = true,
                NewBillingInterval = command.NewBillingInterval,
                EffectiveDate = DateTime.UtcNow
            };
        }
        catch (Exception stripeEx)
        {
            _logger.LogError(stripeEx, "Failed to update Stripe subscription {StripeSubscriptionId} for billing cycle change",
                subscription.StripeSubscriptionId);

            // The exception detail goes only to the log, and the caller gets a fixed message.
            return new ChangeBillingCycleResult
            {
                Success = false,
                ErrorMessage = "Failed to update subscription with payment provider. Please try again or contact support."
            };
        }
    }
}
