using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Payments;

/// <summary>
/// Query to list the current user's saved payment methods.
/// </summary>
public class GetPaymentMethodsQuery : IQuery<PaymentMethodsDto>
{
}
