/*
 * Validates the request and refuses a user who already has an active connected account. It then
 * asks the Stripe service to create the account, passing the user and organization ids as
 * metadata. The returned Stripe id is saved in a new StripeConnectedAccount row before an
 * onboarding link is requested, with return and refresh URLs built from BaseUrl. Results are built
 * only through the Succeeded and Failed factories, and any exception is logged and returned as a
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Commands.StripeConnect;

/// <summary>
/// Command to create a Stripe connected account and onboarding link
/// </summary>
public record CreateStripeConnectedAccountCommand
{
    public Guid UserId { get; init; }
    public Guid OrganizationId { get; init; }
    public string Email { get; init; } = string.Empty;
    public string BusinessName { get; init; } = string.Empty;
    /// <summary>
    /// Not validated; it is used only as the prefix for the onboarding URLs. An empty value yields
    /// relative paths such as /settings/payment/onboarding-complete.
    /// </summary>
    public string BaseUrl { get; init; } = string.Empty;
}

/// <summary>
/// Result of creating a Stripe connected account
/// </summary>
public record CreateStripeConnectedAccountResult
{
    public bool Success { get; init; }
    public string? StripeAccountId { get; init; }
    public string? OnboardingUrl { get; init; }
    public Guid? ConnectedAccountId { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Fills only the success fields, leaving ErrorMessage null.
    /// </summary>
    public static CreateStripeConnectedAccountResult Succeeded(
        Guid connectedAccountId,
        string stripeAccountId,
        string onboardingUrl)
    {
        return new CreateStripeConnectedAccountResult
        {
            Success = true,
            ConnectedAccountId = connectedAccountId,
            StripeAccountId = stripeAccountId,
            OnboardingUrl = onboardingUrl
        };
    }

    /// <summary>
    /// Leaves every id and the URL null, so callers must check Success before reading them.
    /// </summary>
    public static CreateStripeConnectedAccountResult Failed(string errorMessage)
    {
        return new CreateStripeConnectedAccountResult
        {
            Success = false,
            ErrorMessage = errorMessage
        };
    }
}

/// <summary>
/// Handler for CreateStripeConnectedAccountCommand.
/// Creates Stripe Express connected account and generates onboarding link.
/// </summary>
public class CreateStripeConnectedAccountCommandHandler
{
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Performs the two external calls, account creation and link creation, in that order.
    /// </summary>
    private readonly IStripeService _stripeService;
    private readonly ILogger<CreateStripeConnectedAccountCommandHandler> _logger;

    public CreateStripeConnectedAccountCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ILogger<CreateStripeConnectedAccountCommandHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<CreateStripeConnectedAccountResult> HandleAsync(
        CreateStripeConnectedAccountCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate inputs
            if (command.UserId == Guid.Empty)
            {
                return CreateStripeConnectedAccountResult.Failed("User ID is required");
            }

            if (command.OrganizationId == Guid.Empty)
            {
                return CreateStripeConnectedAccountResult.Failed("Organization ID is required");
            }

            if (string.IsNullOrWhiteSpace(command.Email))
            {
                return CreateStripeConnectedAccountResult.Failed("Email is required");
            }

            if (string.IsNullOrWhiteSpace(command.BusinessName))
            {
                return CreateStripeConnectedAccountResult.Failed("Business name is required");
            }

            // Check if user already has a connected account
            var existingAccount = await _context.StripeConnectedAccounts
                .FirstOrDefaultAsync(a =>
                    a.UserId == command.UserId &&
                    a.DeletedAt == null,
                    cancellationToken);

            // One active account per user: a soft-deleted account does not block a new one.
            // OrganizationId plays no part in this check, so an active account under any
            // organization blocks the request.
            if (existingAccount != null)
            {
                _logger.LogWarning("User {UserId} already has a Stripe connected account {AccountId}",
                    command.UserId, existingAccount.StripeAccountId);
                return CreateStripeConnectedAccountResult.Failed("User already has a connected account");
            }

            // Create metadata for the account
            var metadata = new Dictionary<string, string>
            {
                ["UserId"] = command.UserId.ToString(),
                ["OrganizationId"] = command.OrganizationId.ToString()
            };

            // Create Stripe connected account
            var stripeAccountId = await _stripeService.CreateConnectedAccountAsync(
                command.Email,
                command.BusinessName,
                metadata,
                cancellationToken);

            // Create database entity
            var connectedAccount = StripeConnectedAccount.Create(
                command.UserId,
                command.OrganizationId,
                stripeAccountId);

            // The row is written only after Stripe returns an id, so a failed Stripe call adds
            // nothing. The row is also written before the link is requested, so if the link call
            // throws, the stored row remains and a retry for the same user is refused by the
            // duplicate check above.
            _context.StripeConnectedAccounts.Add(connectedAccount);
            await _context.SaveChangesAsync(cancellationToken);

            // Create account link for onboarding
            var returnUrl = $"{command.BaseUrl}/settings/payment/onboarding-complete";
            // Both URLs share the same BaseUrl prefix and differ only in the last path segment.
            var refreshUrl = $"{command.BaseUrl}/settings/payment/onboarding-refresh";

            var onboardingUrl = await _stripeService.CreateAccountLinkAsync(
                stripeAccountId,
                returnUrl,
                refreshUrl,
                cancellationToken);

            _logger.LogInformation("Created Stripe connected account {AccountId} for user {UserId}",
                stripeAccountId, command.UserId);

            return CreateStripeConnectedAccountResult.Succeeded(
                connectedAccount.Id,
                stripeAccountId,
                onboardingUrl);
        }
        catch (Exception ex)
        {
            // Logs the exception with the user id, then returns its message inside a failed result
            // rather than rethrowing.
            _logger.LogError(ex, "Failed to create Stripe connected account for user {UserId}", command.UserId);
            return CreateStripeConnectedAccountResult.Failed($"Failed to create connected account: {ex.Message}");
        }
    }
}
