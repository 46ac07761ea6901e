using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Cross-RR settlement read-model request: the interchange account summary
/// for a tenant. TenantId is optional; when it is not given, the handler
/// resolves the tenant.
/// </summary>
public record GetInterchangeAccountSummaryQuery
    : IQuery<Result<InterchangeAccountSummaryDto>>
{
    public Guid? TenantId { get; init; }
}
