using NorraTia.Application.Queries.Payments;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Payments;

/// <summary>
/// Command to attach a payment method to the current organization
/// </summary>
public class AddPaymentMethodCommand : ICommand<AddPaymentMethodResult>
{
    public string PaymentMethodId { get; set; } = string.Empty;
    public bool SetAsDefault { get; set; }
}

/// <summary>
/// Result of attaching a payment method
/// </summary>
public class AddPaymentMethodResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
    public PaymentMethodDto? PaymentMethod { get; set; }
}
