/*
 * Refunds a paid gift subscription through Stripe at the purchaser's request and marks it
 * refunded. The handler finds the gift by its upper-cased code and checks that the given email
 * matches the purchaser, ignoring case. It then asks the entity whether the gift is
 * refund-eligible and requires a stored payment intent. Only after Stripe accepts the refund does
 * it call gift.Refund and save, then return the gift id, amount, Stripe refund id and time.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.GiftSubscriptions;

/// <summary>
/// Command to refund a gift subscription.
/// </summary>
public class RefundGiftSubscriptionCommand : ICommand<RefundGiftSubscriptionResult>
{
    /// <summary>
    /// The code is matched after upper-casing, so the letter case of the supplied code does not
    /// matter.
    /// </summary>
    public required string Code { get; init; }
    /// <summary>
    /// Serves as the proof of ownership and is compared ignoring case.
    /// </summary>
    public required string PurchaserEmail { get; init; }
    /// <summary>
    /// Passed to gift.Refund as given. The Stripe metadata uses a default text when this is null.
    /// </summary>
    public string? Reason { get; init; }
}

/// <summary>
/// Result of a gift subscription refund.
/// </summary>
public class RefundGiftSubscriptionResult
{
    public required Guid GiftSubscriptionId { get; init; }
    /// <summary>
    /// Taken from the gift's AmountPaid, not from the amount Stripe reports.
    /// </summary>
    public required decimal RefundedAmount { get; init; }
    public required string StripeRefundId { get; init; }
    /// <summary>
    /// Set to DateTime.UtcNow when the result is built, not read from the gift.
    /// </summary>
    public required DateTime RefundedAt { get; init; }
}

/// <summary>
/// Handler for refunding a gift subscription.
/// </summary>
public class RefundGiftSubscriptionCommandHandler : ICommandHandler<RefundGiftSubscriptionCommand, RefundGiftSubscriptionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RefundGiftSubscriptionCommandHandler> _logger;

    public RefundGiftSubscriptionCommandHandler(
        IApplicationDbContext context,
        ILogger<RefundGiftSubscriptionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<RefundGiftSubscriptionResult> HandleAsync(
        RefundGiftSubscriptionCommand command,
        CancellationToken cancellationToken)
    {
        // Find the gift by code
        var gift = await _context.GiftSubscriptions
            .FirstOrDefaultAsync(g => g.Code == command.Code.ToUpperInvariant(), cancellationToken);

        if (gift == null)
        {
            throw new InvalidOperationException("Gift subscription not found");
        }

        // Verify ownership - purchaser email must match
        if (!string.Equals(gift.PurchaserEmail, command.PurchaserEmail, StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning(
                "Refund request email mismatch for gift {Code}. Provided: {ProvidedEmail}",
                command.Code, command.PurchaserEmail);
            // Thrown as UnauthorizedAccessException rather than InvalidOperationException, so
            // callers can tell an ownership failure from other refusals.
            throw new UnauthorizedAccessException("Email does not match the purchaser's email on file");
        }

        // Check refund eligibility
        if (!gift.IsRefundEligible)
        {
            // These checks only pick the message once IsRefundEligible is false. They run in
            // order, so a claimed gift whose window has also passed reports redemption, not
            // expiry. Status is compared with the literal "Claimed".
            if (gift.Status == "Claimed")
            {
                throw new InvalidOperationException("Cannot refund a gift that has already been redeemed");
            }
            if (gift.IsRefunded)
            {
                throw new InvalidOperationException("This gift has already been refunded");
            }
            if (gift.RefundWindowDaysRemaining <= 0)
            {
                throw new InvalidOperationException("The 30-day refund window has expired");
            }
            // Reached when none of the three named reasons applies.
            throw new InvalidOperationException("This gift is not eligible for refund");
        }

        // The refund is made against the payment intent, so a gift without one cannot be refunded
        // here.
        if (string.IsNullOrWhiteSpace(gift.StripePaymentIntentId))
        {
            _logger.LogError("Gift {Code} has no PaymentIntentId for refund", command.Code);
            throw new InvalidOperationException("Unable to process refund - payment information not found. Please contact support.");
        }

        // Process Stripe refund
        var refundService = new Stripe.RefundService();
        // No Amount is set, which Stripe treats as a refund of the full remaining amount of the
        // payment intent. The parameterless RefundService uses the Stripe library's global
        // configuration.
        var refundOptions = new Stripe.RefundCreateOptions
        {
            PaymentIntent = gift.StripePaymentIntentId,
            Reason = "requested_by_customer",
            Metadata = new Dictionary<string, string>
            {
                ["gift_code"] = gift.Code,
                ["gift_subscription_id"] = gift.Id.ToString(),
                ["reason"] = command.Reason ?? "Customer requested refund"
            }
        };

        Stripe.Refund stripeRefund;
        try
        {
            stripeRefund = await refundService.CreateAsync(refundOptions, null, cancellationToken);

            // Stripe reports Amount in the currency's smallest unit, for example 2500 for 25.00.
            _logger.LogInformation(
                "Stripe refund created: RefundId={RefundId}, PaymentIntent={PaymentIntent}, Amount={Amount}",
                stripeRefund.Id, gift.StripePaymentIntentId, stripeRefund.Amount);
        }
        catch (Stripe.StripeException ex)
        {
            // Only StripeException is translated into InvalidOperationException, and other
            // exceptions propagate unchanged. In both cases the gift has not been modified yet.
            _logger.LogError(ex, "Stripe refund failed for gift {Code}: {Message}", command.Code, ex.Message);
            throw new InvalidOperationException($"Refund processing failed: {ex.Message}");
        }

        // Mark gift as refunded
        gift.Refund(stripeRefund.Id, command.Reason);
        // The gift is marked refunded only after Stripe succeeded, and this save persists that
        // change.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Gift subscription refunded: {GiftId}, Code={Code}, RefundId={RefundId}, Amount={Amount:C}",
            gift.Id, gift.Code, stripeRefund.Id, gift.AmountPaid);

        return new RefundGiftSubscriptionResult
        {
            GiftSubscriptionId = gift.Id,
            RefundedAmount = gift.AmountPaid,
            StripeRefundId = stripeRefund.Id,
            RefundedAt = DateTime.UtcNow
        };
    }
}
