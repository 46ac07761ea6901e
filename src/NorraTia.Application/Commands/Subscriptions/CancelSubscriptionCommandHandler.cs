/*
 * Cancels the current tenant's active or trial subscription, either at the end of the billing
 * period or at once. The handler takes the tenant ID from the database context and loads the
 * subscription with its plan and organization. It cancels in Stripe when a Stripe ID is stored,
 * then changes the local record. Period-end cancellation sets pending cancellation; otherwise the
 * record moves to a free plan of the same tier, or becomes cancelled if no such plan exists. After
 * saving, it tries to email the organization; any other failure, including a missing tenant, comes
 * back as an unsuccessful result with a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Subscriptions;

/// <summary>
/// The organization is not part of the command; the handler takes it from the context's current
/// tenant.
/// </summary>
public class CancelSubscriptionCommand : ICommand<CancelSubscriptionResult>
{
    public bool CancelAtPeriodEnd { get; set; }
    public string? CancellationReason { get; set; }
}

/// <summary>
/// Message is text meant for the user. CancellationDate and NewPlanName are filled only on success.
/// </summary>
public class CancelSubscriptionResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime? CancellationDate { get; set; }
    public string? NewPlanName { get; set; }
}

public class CancelSubscriptionCommandHandler : ICommandHandler<CancelSubscriptionCommand, CancelSubscriptionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly IEmailService _emailService;
    private readonly ILogger<CancelSubscriptionCommandHandler> _logger;

    public CancelSubscriptionCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        IEmailService emailService,
        ILogger<CancelSubscriptionCommandHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _emailService = emailService;
        _logger = logger;
    }

    public async Task<CancelSubscriptionResult> HandleAsync(
        CancelSubscriptionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var organizationId = _context.CurrentTenantId;
            // A missing tenant is thrown and caught below, so it comes back as a failed result
            // whose message starts with "Error cancelling subscription:".
            if (organizationId == null)
            {
                throw new InvalidOperationException("No organization context");
            }

            // Get active subscription
            var subscription = await _context.OrganizationSubscriptions
                .Include(s => s.Plan)
                .Include(s => s.Organization)
                .Where(s => s.OrganizationId == organizationId.Value &&
                    (s.Status == Domain.Enums.SubscriptionStatus.Active ||
                        s.Status == Domain.Enums.SubscriptionStatus.Trial) &&
                    s.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            // Only non-deleted Active or Trial records qualify. A subscription already
            // PendingCancellation or Cancelled therefore ends here, and a repeated cancel request
            // changes nothing.
            if (subscription == null)
            {
                return new CancelSubscriptionResult
                {
                    Success = false,
                    Message = "No active subscription found to cancel."
                };
            }

            _logger.LogInformation(
                "Canceling subscription {SubId} for organization {OrgId}",
                subscription.Id, organizationId.Value);

            // Cancel in Stripe
            if (!string.IsNullOrEmpty(subscription.StripeSubscriptionId))
            {
                // Stripe is called before any local change; if it throws, the catch returns
                // failure and no local change is saved. Subscriptions without a Stripe ID skip
                // this call and are changed locally only.
                await _stripeService.CancelSubscriptionAsync(
                    subscription.StripeSubscriptionId,
                    command.CancelAtPeriodEnd,
                    cancellationToken);
                _logger.LogInformation("Cancelled Stripe subscription {StripeSubId}", subscription.StripeSubscriptionId);
            }

            DateTime cancellationDate;
            string message;

            if (command.CancelAtPeriodEnd)
            {
                // Mark for cancellation at period end
                subscription.UpdateStatus(Domain.Enums.SubscriptionStatus.PendingCancellation);
                // The stored period end becomes the reported date. The message formats it as
                // abbreviated month, two-digit day and year in the current culture.
                cancellationDate = subscription.CurrentPeriodEnd;
                message = $"Your subscription will be cancelled on {cancellationDate:MMM dd, yyyy}. You will retain access until then.";
            }
            else
            {
                // Downgrade to free plan immediately
                var freePlan = await _context.SubscriptionPlans
                    .Where(p => p.Tier == subscription.Plan.Tier && p.PlanType == Domain.Enums.PlanType.Free && p.IsActive && p.DeletedAt == null)
                    .FirstOrDefaultAsync(cancellationToken);

                // The free plan must match the current plan's Tier and be of PlanType Free, active
                // and not deleted. The first such row found is used.
                if (freePlan != null)
                {
                    // The subscription stays Active on the free plan with a monthly period. That
                    // period starts now and ends at DateTime.MaxValue, so it has no practical end.
                    subscription.ChangePlan(freePlan.Id);
                    subscription.UpdateStatus(Domain.Enums.SubscriptionStatus.Active);
                    subscription.UpdateBillingPeriod(
                        Domain.Entities.BillingInterval.Monthly,
                        DateTime.UtcNow,
                        DateTime.MaxValue);

                    cancellationDate = DateTime.UtcNow;
                    message = $"Your subscription has been cancelled and downgraded to the {freePlan.Name} plan.";
                    _logger.LogInformation("Downgraded cancelled subscription to free plan {PlanId}", freePlan.Id);
                }
                else
                {
                    // No free plan, just mark as cancelled
                    subscription.UpdateStatus(Domain.Enums.SubscriptionStatus.Cancelled);
                    // With no matching free plan, the record becomes Cancelled right away, dated
                    // now.
                    cancellationDate = DateTime.UtcNow;
                    message = "Your subscription has been cancelled.";
                    _logger.LogWarning("No free plan available for tier {Tier}, marking as cancelled", subscription.Plan?.Tier);
                }
            }

            // Saved before the email, so an email failure cannot block or roll back the
            // cancellation.
            await _context.SaveChangesAsync(cancellationToken);

            // Send cancellation email
            if (subscription.Organization?.Email != null)
            {
                // Email errors are only logged. The method still returns success once the save has
                // gone through.
                try
                {
                    await _emailService.SendSubscriptionCancelledEmailAsync(
                        subscription.Organization.Email,
                        subscription.Plan?.Name ?? "Unknown Plan",
                        cancellationDate,
                        cancellationToken);
                    _logger.LogInformation("Sent cancellation email to {Email}", subscription.Organization.Email);
                }
                catch (Exception emailEx)
                {
                    _logger.LogWarning(emailEx, "Failed to send cancellation email");
                    // Don't fail the whole operation if email fails
                }
            }

            _logger.LogInformation(
                "Successfully cancelled subscription {SubId} for organization {OrgId}",
                subscription.Id, organizationId.Value);

            // NewPlanName reads the Plan navigation that was loaded with the subscription at the
            // start.
            return new CancelSubscriptionResult
            {
                Success = true,
                Message = message,
                CancellationDate = cancellationDate,
                NewPlanName = subscription.Plan?.Name
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cancelling subscription");
            // The exception text is put into Message, so the caller can show it.
            return new CancelSubscriptionResult
            {
                Success = false,
                Message = $"Error cancelling subscription: {ex.Message}"
            };
        }
    }
}
