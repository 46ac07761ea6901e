/*
 * Rejects a remove-payment-method command whose payment method id is null, empty or whitespace,
 * using a fixed message.
 */
using FluentValidation;

namespace NorraTia.Application.Commands.Payments
{
    public class RemovePaymentMethodCommandValidator : AbstractValidator<RemovePaymentMethodCommand>
    {
        public RemovePaymentMethodCommandValidator()
        {
            RuleFor(x => x.PaymentMethodId).NotEmpty().WithMessage("Payment method ID is required");
        }
    }
}
