/*
 * Finds an active connected account by its Stripe id and fetches the current account from the
 * Stripe service. It copies the details-submitted, charges-enabled and payouts-enabled flags onto
 * the stored row and saves. A blank id, an unknown or soft-deleted account, or a returned object
 * that is not a Stripe.Account each produce a failed result without saving. Exceptions are logged
 * and also returned as failures, and on success the result echoes the three flags.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Commands.StripeConnect;

/// <summary>
/// Command to refresh Stripe account status from Stripe API
/// </summary>
public record RefreshStripeAccountStatusCommand
{
    /// <summary>
    /// The only input. It is compared for exact equality with the stored StripeAccountId, and blank
    /// or whitespace values are rejected before any lookup.
    /// </summary>
    public string StripeAccountId { get; init; } = string.Empty;
}

/// <summary>
/// Result of refreshing Stripe account status
/// </summary>
public record RefreshStripeAccountStatusResult
{
    public bool Success { get; init; }
    public bool ChargesEnabled { get; init; }
    public bool PayoutsEnabled { get; init; }
    public bool DetailsSubmitted { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// The handler passes the values Stripe returned, not values read back from the database after
    /// saving.
    /// </summary>
    public static RefreshStripeAccountStatusResult Succeeded(
        bool chargesEnabled,
        bool payoutsEnabled,
        bool detailsSubmitted)
    {
        return new RefreshStripeAccountStatusResult
        {
            Success = true,
            ChargesEnabled = chargesEnabled,
            PayoutsEnabled = payoutsEnabled,
            DetailsSubmitted = detailsSubmitted
        };
    }

    /// <summary>
    /// All three flags stay false on failure, so they carry no meaning unless Success is true.
    /// </summary>
    public static RefreshStripeAccountStatusResult Failed(string errorMessage)
    {
        return new RefreshStripeAccountStatusResult
        {
            Success = false,
            ErrorMessage = errorMessage
        };
    }
}

/// <summary>
/// Handler for RefreshStripeAccountStatusCommand.
/// Generic query by Stripe account ID, fetches status from Stripe, updates database.
/// </summary>
public class RefreshStripeAccountStatusCommandHandler
{
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ILogger<RefreshStripeAccountStatusCommandHandler> _logger;

    public RefreshStripeAccountStatusCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ILogger<RefreshStripeAccountStatusCommandHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<RefreshStripeAccountStatusResult> HandleAsync(
        RefreshStripeAccountStatusCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate input
            if (string.IsNullOrWhiteSpace(command.StripeAccountId))
            {
                return RefreshStripeAccountStatusResult.Failed("Stripe account ID is required");
            }

            // Look up connected account in database
            var connectedAccount = await _context.StripeConnectedAccounts
                .FirstOrDefaultAsync(a =>
                    a.StripeAccountId == command.StripeAccountId &&
                    a.DeletedAt == null,
                    cancellationToken);

            // The failure returns before the Stripe service is called, so an unknown or
            // soft-deleted id never reaches the external API.
            if (connectedAccount == null)
            {
                _logger.LogWarning("Stripe connected account {AccountId} not found in database", command.StripeAccountId);
                return RefreshStripeAccountStatusResult.Failed("Connected account not found");
            }

            // Fetch account details from Stripe
            var accountDetails = await _stripeService.GetConnectedAccountAsync(
                command.StripeAccountId,
                cancellationToken);

            // Parse account details (Stripe.Account object)
            var stripeAccount = accountDetails as Stripe.Account;

            // The as-cast yields null instead of throwing when the returned object is null or not
            // a Stripe.Account. That case fails without touching the stored row.
            if (stripeAccount == null)
            {
                _logger.LogError("Failed to cast Stripe account object for {AccountId}", command.StripeAccountId);
                return RefreshStripeAccountStatusResult.Failed("Invalid account data from Stripe");
            }

            // Update database with latest status
            connectedAccount.UpdateStatus(
                detailsSubmitted: stripeAccount.DetailsSubmitted,
                chargesEnabled: stripeAccount.ChargesEnabled,
                payoutsEnabled: stripeAccount.PayoutsEnabled);

            // One save persists whatever UpdateStatus changed on the tracked entity. If it throws,
            // the catch below reports failure even though Stripe was already queried.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Refreshed Stripe account status for {AccountId}: ChargesEnabled={ChargesEnabled}, PayoutsEnabled={PayoutsEnabled}",
                command.StripeAccountId, stripeAccount.ChargesEnabled, stripeAccount.PayoutsEnabled);

            return RefreshStripeAccountStatusResult.Succeeded(
                chargesEnabled: stripeAccount.ChargesEnabled,
                payoutsEnabled: stripeAccount.PayoutsEnabled,
                detailsSubmitted: stripeAccount.DetailsSubmitted);
        }
        catch (Exception ex)
        {
            // Logs with the Stripe account id and returns the exception message in a failed result
            // instead of rethrowing.
            _logger.LogError(ex, "Failed to refresh Stripe account status for {AccountId}", command.StripeAccountId);
            return RefreshStripeAccountStatusResult.Failed($"Failed to refresh account status: {ex.Message}");
        }
    }
}
