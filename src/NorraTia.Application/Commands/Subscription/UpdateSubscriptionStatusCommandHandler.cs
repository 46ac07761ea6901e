/*
 * Applies a subscription status reported by a Stripe webhook to the local subscription with the
 * same Stripe ID. HandleAsync finds the record and turns Stripe's status string into the domain
 * enum through MapStripeStatusToDomain. It then calls one state-changing method on the entity,
 * chosen by that status and the cancel-at-period-end flag, and saves once. Every outcome comes
 * back as a result object rather than an exception, including a missing record or any failure. The
 * webhook event ID, or "unknown", is carried into each log entry.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Subscription;

/// <summary>
/// Handler for updating subscription status from Stripe webhooks
/// </summary>
public class UpdateSubscriptionStatusCommandHandler : ICommandHandler<UpdateSubscriptionStatusCommand, UpdateSubscriptionStatusResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateSubscriptionStatusCommandHandler> _logger;

    public UpdateSubscriptionStatusCommandHandler(
        IApplicationDbContext context,
        ILogger<UpdateSubscriptionStatusCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<UpdateSubscriptionStatusResult> HandleAsync(UpdateSubscriptionStatusCommand command, CancellationToken cancellationToken)
    {
        // Anything thrown below lands in the catch and becomes a failed result whose ErrorMessage
        // is the exception text. That includes a null Status reaching ToLowerInvariant and a
        // failed save, so callers must check IsSuccess.
        try
        {
            // Find subscription by Stripe ID
            var subscription = await _context.OrganizationSubscriptions
                .FirstOrDefaultAsync(s => s.StripeSubscriptionId == command.StripeSubscriptionId, cancellationToken);

            // A missing record is a failure with a warning log, and nothing is saved in that case.
            if (subscription == null)
            {
                _logger.LogWarning("Subscription with Stripe ID {StripeSubscriptionId} not found in webhook event {EventId}",
                    command.StripeSubscriptionId, command.WebhookEventId ?? "unknown");
                return new UpdateSubscriptionStatusResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Subscription not found"
                };
            }

            // Map Stripe status to domain status
            var newStatus = MapStripeStatusToDomain(command.Status);
            // Captured before any entity method runs, so the log can show the move from the stored
            // status to the new one.
            var oldStatus = subscription.Status;

            // Handle special cases
            if (command.CancelAtPeriodEnd && newStatus == SubscriptionStatus.Active)
            {
                // Scheduled for cancellation at period end
                subscription.ScheduleCancellation("Cancelled at period end via webhook");
                // Branch order matters. For example, "active" with CancelAtPeriodEnd set maps to
                // Active, takes this branch and calls ScheduleCancellation. Without the flag it
                // would reach UpdateFromStripe or UpdateStatus as Active. After this point
                // newStatus is only read by the log call, so this assignment changes what is
                // logged, not what the branch above did.
                newStatus = SubscriptionStatus.PendingCancellation;
            }
            else if (newStatus == SubscriptionStatus.Cancelled)
            {
                // Immediate cancellation from Stripe
                subscription.Cancel("Cancelled via Stripe webhook", immediate: true);
            }
            else if (newStatus == SubscriptionStatus.PastDue)
            {
                // Payment failed - mark as past due
                subscription.MarkAsPastDue();
            }
            else if (command.CurrentPeriodEnd.HasValue)
            {
                // Update from Stripe with period end
                subscription.UpdateFromStripe(newStatus, command.CurrentPeriodEnd.Value);
            }
            else
            {
                // Just update status
                subscription.UpdateStatus(newStatus);
            }

            // A single save covers whichever entity method ran. CurrentPeriodEnd from the command
            // is used only when none of the three earlier cases applied.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Updated subscription {SubscriptionId} status from {OldStatus} to {NewStatus} via webhook event {EventId}",
                subscription.Id, oldStatus, newStatus, command.WebhookEventId ?? "unknown");

            // This path always reports a fresh update, with IsIdempotentReplay false.
            return new UpdateSubscriptionStatusResult
            {
                IsSuccess = true,
                IsIdempotentReplay = false
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating subscription status for Stripe ID {StripeSubscriptionId} in webhook event {EventId}",
                command.StripeSubscriptionId, command.WebhookEventId ?? "unknown");
            return new UpdateSubscriptionStatusResult
            {
                IsSuccess = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Maps Stripe subscription status to domain subscription status
    /// </summary>
    private static SubscriptionStatus MapStripeStatusToDomain(string stripeStatus)
    {
        // Matching is case-insensitive, so "Past_Due" and "past_due" both give PastDue. Any string
        // not listed falls to Pending instead of failing.
        return stripeStatus.ToLowerInvariant() switch
        {
            "active" => SubscriptionStatus.Active,
            "trialing" => SubscriptionStatus.Trial,
            "past_due" => SubscriptionStatus.PastDue,
            "canceled" => SubscriptionStatus.Cancelled,
            "unpaid" => SubscriptionStatus.Unpaid,
            "incomplete" => SubscriptionStatus.Incomplete,
            "incomplete_expired" => SubscriptionStatus.IncompleteExpired,
            "paused" => SubscriptionStatus.Paused,
            _ => SubscriptionStatus.Pending // Default fallback
        };
    }
}
