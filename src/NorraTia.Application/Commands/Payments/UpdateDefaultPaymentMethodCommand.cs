/*
 * Sets the default payment method on the current organization's Stripe customer and returns a
 * result instead of throwing. The handler takes the tenant id from the database context and loads
 * the matching organization, leaving out rows with DeletedAt set. It requires a Stripe customer
 * id, then passes the requested id straight to SetDefaultPaymentMethodAsync without first listing
 * the customer's methods. Stripe exceptions and all other exceptions are caught in separate
 * clauses, so their error messages carry different prefixes.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Payments;

/// <summary>
/// Command to update default payment method
/// </summary>
public class UpdateDefaultPaymentMethodCommand : ICommand<UpdateDefaultPaymentMethodResult>
{
    public string PaymentMethodId { get; set; } = string.Empty;
}

/// <summary>
/// Result of updating default payment method
/// </summary>
public class UpdateDefaultPaymentMethodResult
{
    /// <summary>
    /// False for every handled failure, and ErrorMessage is then set.
    /// </summary>
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Validator for UpdateDefaultPaymentMethodCommand
/// </summary>
public class UpdateDefaultPaymentMethodCommandValidator : FluentValidation.AbstractValidator<UpdateDefaultPaymentMethodCommand>
{
    public UpdateDefaultPaymentMethodCommandValidator()
    {
        // NotEmpty fails for null, empty or whitespace-only ids.
        RuleFor(x => x.PaymentMethodId)
            .NotEmpty().WithMessage("Payment method ID is required");
    }
}

/// <summary>
/// Handler for updating default payment method
/// </summary>
public class UpdateDefaultPaymentMethodCommandHandler : ICommandHandler<UpdateDefaultPaymentMethodCommand, UpdateDefaultPaymentMethodResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ILogger<UpdateDefaultPaymentMethodCommandHandler> _logger;

    public UpdateDefaultPaymentMethodCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ILogger<UpdateDefaultPaymentMethodCommandHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<UpdateDefaultPaymentMethodResult> HandleAsync(UpdateDefaultPaymentMethodCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var currentOrgId = _context.CurrentTenantId;
            if (!currentOrgId.HasValue)
            {
                // Caught by the general catch below, which produces "Failed to update default
                // payment method: No organization context".
                throw new InvalidOperationException("No organization context");
            }
            var organizationId = currentOrgId.Value;

            // Get the organization
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == organizationId && o.DeletedAt == null, cancellationToken);

            // An organization with DeletedAt set is reported as not found, the same as an id with
            // no row.
            if (organization == null)
            {
                return new UpdateDefaultPaymentMethodResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Organization not found"
                };
            }

            // Null and empty customer ids both return here, so Stripe is never called without a
            // customer.
            if (string.IsNullOrEmpty(organization.StripeCustomerId))
            {
                return new UpdateDefaultPaymentMethodResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Organization does not have a Stripe customer account"
                };
            }

            // Set the default payment method in Stripe
            await _stripeService.SetDefaultPaymentMethodAsync(
                organization.StripeCustomerId,
                request.PaymentMethodId,
                cancellationToken);

            _logger.LogInformation(
                "Updated default payment method for organization {OrganizationId} to {PaymentMethodId}",
                organizationId,
                request.PaymentMethodId);

            return new UpdateDefaultPaymentMethodResult
            {
                IsSuccess = true
            };
        }
        catch (Stripe.StripeException ex)
        {
            // The StripeException clause must come before the general one, because C# rejects a
            // catch made unreachable by an earlier, broader clause. Stripe failures therefore get
            // the "Payment method update failed:" prefix.
            _logger.LogError(ex, "Stripe error updating default payment method");

            return new UpdateDefaultPaymentMethodResult
            {
                IsSuccess = false,
                ErrorMessage = $"Payment method update failed: {ex.Message}"
            };
        }
        catch (Exception ex)
        {
            // Any other exception, including OperationCanceledException from the token, ends here
            // with the "Failed to update default payment method:" prefix and its own message.
            _logger.LogError(ex, "Error updating default payment method");

            return new UpdateDefaultPaymentMethodResult
            {
                IsSuccess = false,
                ErrorMessage = $"Failed to update default payment method: {ex.Message}"
            };
        }
    }
}
