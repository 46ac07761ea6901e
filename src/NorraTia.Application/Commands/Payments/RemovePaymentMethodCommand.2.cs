/*
 * Declares the remove-payment-method command, which carries only a payment method id, and its
 * success-or-error result.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Payments
{
    public class RemovePaymentMethodCommand : ICommand<RemovePaymentMethodResult>
    {
        public string PaymentMethodId { get; set; } = string.Empty;
    }

    public class RemovePaymentMethodResult
    {
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
