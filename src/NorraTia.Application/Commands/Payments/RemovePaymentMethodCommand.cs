/*
 * Removes a payment method from the current tenant's Stripe customer after checking that the
 * method belongs to that customer and that removing it leaves billing usable. The handler loads
 * the organization for the context's tenant id and lists the customer's payment methods through
 * the Stripe service. It then reads the customer's default method and, if only one method remains,
 * queries for active subscriptions. It detaches the method only when every check passes. Failed
 * checks return a result with a message, and exceptions are logged and turned into a failed
 * result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Payments;

/// <summary>
/// Command to remove a payment method
/// </summary>
public class RemovePaymentMethodCommand : ICommand<RemovePaymentMethodResult>
{
    public string PaymentMethodId { get; set; } = string.Empty;
}

/// <summary>
/// Result of payment method removal
/// </summary>
public class RemovePaymentMethodResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for removing payment methods
/// </summary>
public class RemovePaymentMethodCommandHandler : ICommandHandler<RemovePaymentMethodCommand, RemovePaymentMethodResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IStripeService _stripeService;
    private readonly ILogger<RemovePaymentMethodCommandHandler> _logger;

    public RemovePaymentMethodCommandHandler(
        IApplicationDbContext context,
        IStripeService stripeService,
        ILogger<RemovePaymentMethodCommandHandler> logger)
    {
        _context = context;
        _stripeService = stripeService;
        _logger = logger;
    }

    public async Task<RemovePaymentMethodResult> HandleAsync(RemovePaymentMethodCommand request, CancellationToken cancellationToken)
    {
        try
        {
            // Get current organization context
            var currentOrgId = _context.CurrentTenantId;
            // Throwing sends control to the catch block, so the caller sees "Failed to remove
            // payment method: No organization context".
            if (!currentOrgId.HasValue)
            {
                throw new InvalidOperationException("No organization context");
            }
            var organizationId = currentOrgId.Value;

            // Get the organization
            var organization = await _context.Organizations
                .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken);

            if (organization == null)
            {
                return new RemovePaymentMethodResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Organization not found"
                };
            }

            if (string.IsNullOrEmpty(organization.StripeCustomerId))
            {
                return new RemovePaymentMethodResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Organization does not have a Stripe customer ID"
                };
            }

            // Get payment methods to check if this is the default and if it's the only one
            var paymentMethods = await _stripeService.ListPaymentMethodsAsync(organization.StripeCustomerId, cancellationToken);

            // Verify the payment method belongs to this organization
            if (!paymentMethods.OfType<Stripe.PaymentMethod>().Any(pm => pm.Id == request.PaymentMethodId))
            {
                // Ownership is checked against this customer's own list, so an id belonging to
                // another customer is refused before anything changes in Stripe.
                return new RemovePaymentMethodResult
                {
                    IsSuccess = false,
                    ErrorMessage = "Payment method not found or does not belong to this organization"
                };
            }

            // Get customer to find default payment method
            var customer = await _stripeService.GetCustomerAsync(organization.StripeCustomerId, cancellationToken) as Stripe.Customer;
            // The chain yields null when the service result is not a Stripe.Customer or no default
            // is set. The comparison below is then false for any non-null id, so the method counts
            // as not default.
            var defaultPaymentMethod = customer?.InvoiceSettings?.DefaultPaymentMethod?.Id;

            // Check if this is the default payment method
            var isDefaultMethod = defaultPaymentMethod == request.PaymentMethodId;

            // Check if this is the only payment method
            if (paymentMethods.Count == 1)
            {
                // Check if organization has active subscriptions
                var hasActiveSubscriptions = await _context.OrganizationSubscriptions
                    .AnyAsync(s => s.OrganizationId == organizationId &&
                                  s.Status == SubscriptionStatus.Active &&
                                  s.DeletedAt == null, cancellationToken);

                // With a single method on file, only an active subscription that is not
                // soft-deleted blocks removal. With none, the last method can be removed even if
                // it is the default.
                if (hasActiveSubscriptions)
                {
                    return new RemovePaymentMethodResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Cannot remove the only payment method while an active subscription exists"
                    };
                }
            }

            // Prevent removal of default if there are other payment methods
            if (isDefaultMethod && paymentMethods.Count > 1)
            {
                // For example, three methods with the requested one as default are blocked here.
                // One method that is default with no active subscription passes both checks and is
                // detached.
                return new RemovePaymentMethodResult
                {
                    IsSuccess = false,
                    ErrorMessage = "This is the default payment method. Please set another payment method as default before removing this one."
                };
            }

            // Remove the payment method
            await _stripeService.DetachPaymentMethodAsync(request.PaymentMethodId, cancellationToken);

            // No database row is changed or saved. The detach in Stripe is the only effect.
            _logger.LogInformation(
                "Successfully removed payment method {PaymentMethodId} from organization {OrganizationId}",
                request.PaymentMethodId,
                organizationId);

            return new RemovePaymentMethodResult
            {
                IsSuccess = true
            };
        }
        catch (Exception ex)
        {
            // Stripe errors and cancellation land here too and are reported as a failed result,
            // not rethrown.
            _logger.LogError(ex, "Failed to remove payment method {PaymentMethodId}", request.PaymentMethodId);

            return new RemovePaymentMethodResult
            {
                IsSuccess = false,
                ErrorMessage = $"Failed to remove payment method: {ex.Message}"
            };
        }
    }
}
