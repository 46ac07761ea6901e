/*
 * Attaches a payment method to the current tenant's Stripe customer, can also make it the default,
 * and returns a DTO describing it. The handler reads the tenant id from the database context and
 * loads that organization. It stops with a failure result if the organization or its Stripe
 * customer id is missing. Any exception, including the missing-tenant one thrown first, is caught
 * at the end, logged and returned as a failed result, so callers always receive a result object.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Payments;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Payments
{
    public class AddPaymentMethodCommandHandler : ICommandHandler<AddPaymentMethodCommand, AddPaymentMethodResult>
    {
        private readonly IApplicationDbContext _context;
        private readonly IStripeService _stripeService;
        private readonly ILogger<AddPaymentMethodCommandHandler> _logger;

        public AddPaymentMethodCommandHandler(
            IApplicationDbContext context,
            IStripeService stripeService,
            ILogger<AddPaymentMethodCommandHandler> logger)
        {
            _context = context;
            _stripeService = stripeService;
            _logger = logger;
        }

        public async Task<AddPaymentMethodResult> HandleAsync(AddPaymentMethodCommand command, CancellationToken cancellationToken)
        {
            try
            {
                // Thrown rather than returned, so this case lands in the catch block and comes
                // back with the message prefixed "Failed to add payment method:".
                if (_context.CurrentTenantId == null)
                    throw new InvalidOperationException("No organization context");

                var organizationId = _context.CurrentTenantId.Value;
                
                var organization = await _context.Organizations
                    .FirstOrDefaultAsync(o => o.Id == organizationId, cancellationToken);

                if (organization == null)
                {
                    return new AddPaymentMethodResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Organization not found"
                    };
                }

                if (string.IsNullOrEmpty(organization.StripeCustomerId))
                {
                    return new AddPaymentMethodResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Organization does not have a Stripe customer ID"
                    };
                }

                // The result is cast with as, so anything that is not a Stripe.PaymentMethod
                // leaves the variable null and the DTO below falls back to placeholders rather
                // than failing.
                var paymentMethod = await _stripeService.AttachPaymentMethodAsync(
                    command.PaymentMethodId,
                    organization.StripeCustomerId,
                    cancellationToken) as Stripe.PaymentMethod;

                // This runs only after the attach succeeded. If it throws, the method stays
                // attached in Stripe while the handler still reports failure through the catch
                // block.
                if (command.SetAsDefault)
                {
                    await _stripeService.SetDefaultPaymentMethodAsync(
                        organization.StripeCustomerId,
                        command.PaymentMethodId,
                        cancellationToken);
                }

                var result = new AddPaymentMethodResult
                {
                    IsSuccess = true,
                    PaymentMethod = new PaymentMethodDto
                    {
                        Id = command.PaymentMethodId,
                        Type = paymentMethod?.Type ?? "card",
                        Brand = paymentMethod?.Card?.Brand ?? "unknown",
                        Last4 = paymentMethod?.Card?.Last4 ?? "****",
                        ExpMonth = (int)(paymentMethod?.Card?.ExpMonth ?? 0),
                        ExpYear = (int)(paymentMethod?.Card?.ExpYear ?? 0),
                        IsDefault = command.SetAsDefault,
                        CreatedAt = DateTime.UtcNow
                    }
                };

                _logger.LogInformation(
                    "Successfully attached payment method {PaymentMethodId} to organization {OrganizationId}",
                    command.PaymentMethodId, organizationId);

                return result;
            }
            catch (Exception ex)
            {
                // A cancelled token also ends up here, as a failed result.
                _logger.LogError(ex, "Failed to add payment method {PaymentMethodId}", command.PaymentMethodId);
                return new AddPaymentMethodResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Failed to add payment method: {ex.Message}"
                };
            }
        }
    }
}
