using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// One foreign counterparty's standing as seen from a single layout: how many
/// of its cars are aging locally and the net micro-cent position against
/// that counterparty.
/// </summary>
public sealed record SettlementPressureCounterpartyDto(
    Guid CounterpartyOrganizationId,
    long NetPressureMicroCents,
    int ForeignCarsAging);

/// <summary>
/// Asks for one layout's settlement pressure; the answer comes wrapped in a Result that callers
/// must unwrap.
/// </summary>
public record GetLayoutSettlementPressureQuery
    : IQuery<Result<LayoutSettlementPressureDto>>
{
    public Guid LayoutId { get; init; }
    /// <summary>
    /// Nullable, so the query can be sent without a tenant.
    /// </summary>
    public Guid? TenantId { get; init; }
}
