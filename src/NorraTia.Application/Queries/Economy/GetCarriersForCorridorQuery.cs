/*
 * Holds the inputs for looking up carriers on a corridor between two nodes in one economy mode,
 * with an optional tenant and era.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

public record GetCarriersForCorridorQuery : IQuery<Result<IReadOnlyList<CarrierDto>>>
{
    public Guid FromNodeId { get; init; }
    public Guid ToNodeId { get; init; }
    public EconomyMode Mode { get; init; }
    public Guid? TenantId { get; init; }
    public string? Era { get; init; }
}
