/*
 * Moves the current tenant's active or trial subscription to another active plan, billing
 * interval, or both. The handler loads the subscription and the target plan and rejects the
 * request when plan and interval both already match. When a Stripe ID exists, it updates Stripe to
 * the plan's monthly or annual price. It then points the local record at the new plan and starts a
 * fresh billing period from now. Errors, including a missing tenant, are caught and returned as
 * failed results carrying the exception message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Subscriptions;

public class ChangeSubscriptionCommand : ICommand<ChangeSubscriptionResult>
{
    public Guid NewPlanId { get; set; }
    public BillingInterval NewBillingInterval { get; set; }
}

/// <summary>
/// RequiresPayment stays false and CheckoutUrl stays null on every path of this handler.
/// </summary>
public class ChangeSubscriptionResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool RequiresPayment { get; set; }
    public string? CheckoutUrl { get; set; }
}

public class ChangeSubscriptionCommandHandler : ICommandHandler<ChangeSubscriptionCommand, ChangeSubscriptionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ILogger<ChangeSubscriptionCommandHandler> _logger;

    public ChangeSubscriptionCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ILogger<ChangeSubscriptionCommandHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<ChangeSubscriptionResult> HandleAsync(
        ChangeSubscriptionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _context.CurrentTenantId;
            if (organizationId == null)
            {
                // Thrown and caught below, so the caller sees a failed result whose message starts
                // with "Error changing subscription:".
                throw new InvalidOperationException("No organization context");
            }

            // Get current subscription
            var currentSubscription = await _context.OrganizationSubscriptions
                .Include(s => s.Plan)
                .Include(s => s.Organization)
                .Where(s => s.OrganizationId == organizationId.Value &&
                    (s.Status == Domain.Enums.SubscriptionStatus.Active ||
                        s.Status == Domain.Enums.SubscriptionStatus.Trial) &&
                    s.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (currentSubscription == null)
            {
                return new ChangeSubscriptionResult
                {
                    Success = false,
                    Message = "No active subscription found. Please create a subscription first."
                };
            }

            // Get new plan
            var newPlan = await _context.SubscriptionPlans
                .Where(p => p.Id == command.NewPlanId && p.IsActive)
                .FirstOrDefaultAsync(cancellationToken);

            // The target plan only needs a matching ID and IsActive.
            if (newPlan == null)
            {
                return new ChangeSubscriptionResult
                {
                    Success = false,
                    Message = "Invalid or inactive subscription plan"
                };
            }

            // Check if already on this plan
            if (currentSubscription.SubscriptionPlanId == newPlan.Id &&
                currentSubscription.BillingInterval == command.NewBillingInterval)
            {
                // The same plan with a different interval passes this check, so this handler also
                // covers interval-only changes.
                return new ChangeSubscriptionResult
                {
                    Success = false,
                    Message = "You are already on this plan and billing interval"
                };
            }

            _logger.LogInformation(
                "Changing subscription for organization {OrgId} from plan {OldPlan} to {NewPlan}",
                organizationId.Value, currentSubscription.Plan?.Name, newPlan.Name);

            // Update Stripe subscription
            if (!string.IsNullOrEmpty(currentSubscription.StripeSubscriptionId))
            {
                // Any interval other than Monthly selects the annual price, which matches the
                // one-year period set below.
                var newPriceId = command.NewBillingInterval == BillingInterval.Monthly
                    ? newPlan.StripeMonthlyPriceId
                    : newPlan.StripeAnnualPriceId;

                // Checked only when Stripe is involved. A subscription without a Stripe ID changes
                // plan locally even when the new plan has no price IDs.
                if (string.IsNullOrEmpty(newPriceId))
                {
                    return new ChangeSubscriptionResult
                    {
                        Success = false,
                        Message = "Stripe price ID not configured for the new plan"
                    };
                }

                // No metadata is sent. Stripe is updated before the local change, so if this call
                // throws, the catch returns failure and nothing is saved.
                await _stripeService.UpdateSubscriptionAsync(
                    currentSubscription.StripeSubscriptionId,
                    newPriceId,
                    null,
                    cancellationToken);

                _logger.LogInformation(
                    "Updated Stripe subscription {StripeSubId} to price {PriceId}",
                    currentSubscription.StripeSubscriptionId, newPriceId);
            }

            // Update local subscription
            currentSubscription.ChangePlan(newPlan.Id);
            // The period restarts now, whatever the old period's end. Monthly runs one calendar
            // month from now and any other interval one year. DateTime.UtcNow is read separately
            // for the start and the end, so the two readings can differ slightly.
            currentSubscription.UpdateBillingPeriod(
                command.NewBillingInterval,
                DateTime.UtcNow,
                command.NewBillingInterval == BillingInterval.Monthly
                    ? DateTime.UtcNow.AddMonths(1)
                    : DateTime.UtcNow.AddYears(1));

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully changed subscription {SubId} for organization {OrgId}",
                currentSubscription.Id, organizationId.Value);

            return new ChangeSubscriptionResult
            {
                Success = true,
                Message = $"Successfully changed to {newPlan.Name} plan!",
                RequiresPayment = false
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error changing subscription");
            return new ChangeSubscriptionResult
            {
                Success = false,
                Message = $"Error changing subscription: {ex.Message}"
            };
        }
    }
}
