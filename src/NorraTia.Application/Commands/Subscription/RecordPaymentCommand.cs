/*
 * Records a Stripe invoice payment against the local subscription as a billing transaction, at
 * most once per invoice ID. The handler resolves the subscription by its Stripe ID and skips
 * invoices already stored. Otherwise it adds a charge or failed transaction and, for a failed
 * payment, marks the subscription past due. Both changes are written by one SaveChanges call. It
 * returns false only when no subscription matches, and true both for a new record and for a
 * duplicate invoice.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Subscription;

/// <summary>
/// Command to record a subscription payment (success or failure)
/// </summary>
public class RecordPaymentCommand : ICommand<bool>
{
    public string? StripeSubscriptionId { get; set; }
    public string StripeInvoiceId { get; set; } = string.Empty;
    /// <summary>
    /// Passed unchanged to BillingTransaction.Create as the amountCents argument; no conversion
    /// happens here.
    /// </summary>
    public long Amount { get; set; }
    public string Currency { get; set; } = "usd";
    public string Status { get; set; } = string.Empty; // "succeeded" or "failed"
}

/// <summary>
/// Handler for recording subscription payments
/// </summary>
public class RecordPaymentCommandHandler : ICommandHandler<RecordPaymentCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RecordPaymentCommandHandler> _logger;

    public RecordPaymentCommandHandler(
        IApplicationDbContext context,
        ILogger<RecordPaymentCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(RecordPaymentCommand command, CancellationToken cancellationToken)
    {
        // Find subscription by Stripe ID
        OrganizationSubscription? subscription = null;
        // A null or empty Stripe ID skips the query and falls into the not-found branch, which
        // returns false.
        if (!string.IsNullOrEmpty(command.StripeSubscriptionId))
        {
            subscription = await _context.OrganizationSubscriptions
                .Include(s => s.Organization)
                .FirstOrDefaultAsync(s => s.StripeSubscriptionId == command.StripeSubscriptionId, cancellationToken);
        }

        if (subscription == null)
        {
            _logger.LogWarning("Subscription with Stripe ID {StripeSubscriptionId} not found for invoice {InvoiceId}",
                command.StripeSubscriptionId, command.StripeInvoiceId);
            return false;
        }

        // Check if invoice already recorded
        var existingTransaction = await _context.BillingTransactions
            .AnyAsync(t => t.StripeInvoiceId == command.StripeInvoiceId, cancellationToken);

        // A duplicate invoice returns true without writing anything, so redelivering the same
        // invoice adds no second transaction.
        if (existingTransaction)
        {
            _logger.LogInformation("Payment for invoice {InvoiceId} already recorded", command.StripeInvoiceId);
            return true;
        }

        // Create billing transaction
        var transaction = BillingTransaction.Create(
            organizationId: subscription.OrganizationId,
            subscriptionId: subscription.Id,
            amountCents: command.Amount,
            currency: command.Currency,
            type: command.Status == "succeeded" ? TransactionType.Charge : TransactionType.Failed,
            description: $"Subscription payment - {subscription.Plan?.Name ?? "Unknown Plan"}",
            stripeInvoiceId: command.StripeInvoiceId);

        // The type is Charge only for the exact string "succeeded"; any other status, including an
        // empty one, is recorded as Failed. The description falls back to "Unknown Plan" when Plan
        // is null.
        _context.BillingTransactions.Add(transaction);

        // If payment failed, update subscription status
        if (command.Status == "failed")
        {
            // Only the exact string "failed" moves the subscription to PastDue, so other statuses
            // that are not "succeeded" leave its status unchanged.
            subscription.UpdateStatus(SubscriptionStatus.PastDue);
        }

        // One save persists the new transaction and any status change together.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Recorded {Status} payment of {Amount} {Currency} for subscription {SubscriptionId}",
            command.Status, command.Amount, command.Currency, subscription.Id);

        return true;
    }
}
