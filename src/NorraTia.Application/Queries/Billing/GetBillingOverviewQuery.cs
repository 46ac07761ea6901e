using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Billing;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Billing;

/// <summary>
/// Billing overview of the current organisation; carries no parameters.
/// </summary>
public class GetBillingOverviewQuery : IQuery<Result<BillingOverviewDto>>
{
}
