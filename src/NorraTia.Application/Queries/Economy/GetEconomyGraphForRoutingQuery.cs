using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Construye el grafo de routing del motor económico desde
/// `CarrierCorridor`.
///
/// <para>El grafo es Tenant-aware y opcionalmente filtra
/// por país, región y modo.</para>
/// </summary>
public record GetEconomyGraphForRoutingQuery : IQuery<Result<EconomyRoutingGraphDto>>
{
    /// <summary>Filtro ISO país.</summary>
    public string CountryCode { get; init; } = string.Empty;

    /// <summary>Filtro región.</summary>
    public string? RegionCode { get; init; }

    /// <summary>
    /// Modos a incluir.
    /// </summary>
    public IReadOnlyList<Domain.Enums.EconomyMode> Modes { get; init; }
        = Array.Empty<Domain.Enums.EconomyMode>();

    /// <summary>Override tenant — usa el tenant actual si no se setea.</summary>
    public Guid? TenantId { get; init; }
}
