/*
 * Cancels an organization subscription identified by its Stripe ID, first at Stripe and then in
 * the local database. The validator rejects a missing ID before the handler runs, and the handler
 * repeats that check with IsNullOrWhiteSpace. The handler looks up the local subscription and
 * refuses unknown or already cancelled ones. It then calls the Stripe service, applies the
 * cancellation to the entity and saves. Every outcome except token cancellation comes back as a
 * CancelSubscriptionResult rather than an exception.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Domain.Enums;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Subscription;

public class CancelSubscriptionCommand : ICommand<CancelSubscriptionResult>
{
    public string StripeSubscriptionId { get; set; } = string.Empty;
    public bool Immediately { get; set; } = false; // false = cancel at period end, true = immediate
}

/// <summary>
/// Outcome returned to the caller; ErrorMessage is set only on the handler's failure paths and
/// stays null on success.
/// </summary>
public class CancelSubscriptionResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CancelSubscriptionCommandValidator : AbstractValidator<CancelSubscriptionCommand>
{
    public CancelSubscriptionCommandValidator()
    {
        // NotEmpty fails for null, empty and whitespace-only strings, which matches the handler's
        // own guard.
        RuleFor(x => x.StripeSubscriptionId)
            .NotEmpty().WithMessage("Subscription ID is required");
    }
}

public class CancelSubscriptionCommandHandler : ICommandHandler<CancelSubscriptionCommand, CancelSubscriptionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ILogger<CancelSubscriptionCommandHandler> _logger;

    public CancelSubscriptionCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ILogger<CancelSubscriptionCommandHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<CancelSubscriptionResult> HandleAsync(CancelSubscriptionCommand command, CancellationToken cancellationToken = default)
    {
        // Both expected refusals and unexpected exceptions end as a result with IsSuccess false,
        // so callers must inspect the result instead of catching.
        try
        {
            // Validate inputs
            if (string.IsNullOrWhiteSpace(command.StripeSubscriptionId))
            {
                _logger.LogWarning("Cancel subscription request with empty Stripe subscription ID");
                return new CancelSubscriptionResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Stripe subscription ID is required"
                };
            }

            // Find subscription
            var subscription = await _context.OrganizationSubscriptions
                .FirstOrDefaultAsync(s => s.StripeSubscriptionId == command.StripeSubscriptionId, cancellationToken);

            if (subscription == null)
            {
                _logger.LogWarning("Subscription not found for Stripe ID: {StripeSubscriptionId}", command.StripeSubscriptionId);
                return new CancelSubscriptionResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Subscription not found"
                };
            }

            // Check if already cancelled
            if (subscription.Status == SubscriptionStatus.Cancelled)
            {
                // An already cancelled subscription is reported as a failure, not a no-op success,
                // so repeating the same command returns IsSuccess false.
                _logger.LogInformation("Subscription {SubscriptionId} is already cancelled", subscription.Id);
                return new CancelSubscriptionResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Subscription is already cancelled"
                };
            }

            // Cancel in Stripe
            _logger.LogInformation("Cancelling Stripe subscription: {StripeSubscriptionId} (Immediate: {Immediate})",
                command.StripeSubscriptionId, command.Immediately);
            
            // Stripe is called before the entity is changed; if this call throws, the catch below
            // returns an error and nothing is saved locally.
            await _stripeService.CancelSubscriptionAsync(command.StripeSubscriptionId, command.Immediately, cancellationToken);

            // Update local status
            subscription.Cancel("User-initiated cancellation", command.Immediately);
            await _context.SaveChangesAsync(cancellationToken);

            // Status is read after Cancel has run, so the log shows the state Cancel left for the
            // chosen immediate or period-end mode.
            _logger.LogInformation("Successfully cancelled subscription {SubscriptionId} (Status: {Status})", 
                subscription.Id, subscription.Status);

            return new CancelSubscriptionResult { IsSuccess = true };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so a cancelled token stops the caller instead of being
            // turned into an error result.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, whether from Stripe or from saving, is logged with its details,
            // while the caller only gets a generic message.
            _logger.LogError(ex, "Error cancelling subscription {StripeSubscriptionId}", command.StripeSubscriptionId);
            return new CancelSubscriptionResult
            {
                IsSuccess = false,
                ErrorMessage = "An error occurred while cancelling the subscription"
            };
        }
    }
}
