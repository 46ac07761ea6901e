/*
 * Makes a payment method the default for the current organization's Stripe customer, after
 * checking that the method is listed for that customer. The handler resolves the organization from
 * the context's tenant id and requires a Stripe customer id. It lists the customer's payment
 * methods to confirm ownership, and only then calls SetDefaultPaymentMethodAsync. Every outcome,
 * including thrown exceptions, comes back as a result object.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Payments;

public class SetDefaultPaymentMethodCommand : ICommand<SetDefaultPaymentMethodResult>
{
    public string PaymentMethodId { get; set; } = string.Empty;
}

public class SetDefaultPaymentMethodResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}

public class SetDefaultPaymentMethodCommandValidator : FluentValidation.AbstractValidator<SetDefaultPaymentMethodCommand>
{
    public SetDefaultPaymentMethodCommandValidator()
    {
        // NotEmpty rejects null, empty and whitespace-only ids.
        RuleFor(x => x.PaymentMethodId).NotEmpty().WithMessage("Payment method ID is required");
    }
}

public class SetDefaultPaymentMethodCommandHandler : ICommandHandler<SetDefaultPaymentMethodCommand, SetDefaultPaymentMethodResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ILogger<SetDefaultPaymentMethodCommandHandler> _logger;

    public SetDefaultPaymentMethodCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ILogger<SetDefaultPaymentMethodCommandHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<SetDefaultPaymentMethodResult> HandleAsync(SetDefaultPaymentMethodCommand request, CancellationToken cancellationToken)
    {
        try
        {
            var currentOrgId = _context.CurrentTenantId;
            if (!currentOrgId.HasValue)
            {
                // This throw is caught by the catch below, so a missing tenant returns IsSuccess
                // false with the message "Failed to set default payment method: No organization
                // context".
                throw new InvalidOperationException("No organization context");
            }
            var organizationId = currentOrgId.Value;

            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken);

            if (organization == null)
            {
                return new SetDefaultPaymentMethodResult { IsSuccess = false, ErrorMessage = "Organization not found" };
            }

            // Both null and empty customer ids stop here, before any Stripe call is made.
            if (string.IsNullOrEmpty(organization.StripeCustomerId))
            {
                return new SetDefaultPaymentMethodResult { IsSuccess = false, ErrorMessage = "Organization does not have a Stripe customer ID" };
            }

            // Verify the payment method belongs to this organization
            var paymentMethods = await _stripeService.ListPaymentMethodsAsync(organization.StripeCustomerId, cancellationToken);
            // OfType keeps only Stripe.PaymentMethod elements, so any other entries are ignored.
            // The id comparison is exact and case-sensitive, and an id not listed for this
            // customer returns before the default is changed.
            if (!paymentMethods.OfType<Stripe.PaymentMethod>().Any(pm => pm.Id == request.PaymentMethodId))
            {
                return new SetDefaultPaymentMethodResult { IsSuccess = false, ErrorMessage = "Payment method not found or does not belong to this organization" };
            }

            await _stripeService.SetDefaultPaymentMethodAsync(organization.StripeCustomerId, request.PaymentMethodId, cancellationToken);

            _logger.LogInformation(
                "Successfully set default payment method {PaymentMethodId} for organization {OrganizationId}",
                request.PaymentMethodId, organizationId);

            return new SetDefaultPaymentMethodResult { IsSuccess = true };
        }
        catch (Exception ex)
        {
            // Unlike the early returns, this path puts the exception's own message into
            // ErrorMessage.
            _logger.LogError(ex, "Failed to set default payment method {PaymentMethodId}", request.PaymentMethodId);

            return new SetDefaultPaymentMethodResult
            {
                IsSuccess = false,
                ErrorMessage = $"Failed to set default payment method: {ex.Message}"
            };
        }
    }
}
