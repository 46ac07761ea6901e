using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Extensions;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Handler per <see cref="GetCarriersForCorridorQuery"/>.
///
/// <para>Dos consultas secuenciales sin N+1:</para>
/// <list type="number">
///   <item>Candidatos a nivel corridor — proyección plana a
///         (CarrierId, Id, DailyCapacity, ValidFromEra?, ValidToEra?),
///         filtrada por nodos origen/destino y modo. Si
///         <see cref="GetCarriersForCorridorQuery.Era"/> está presente se
///         aplica el filtro de ventana de era en memoria (los rangos de era
///         se almacenan como strings).</item>
///   <item>Carriers activos — `WHERE Id IN (...)` con la lista de candidatos.</item>
/// </list>
///
/// <para>El handler retorna CarrierDto anotado con CorridorId + DailyCapacity
/// para saber qué corridor expandir.</para>
///
/// Solo se devuelven carriers con al menos un CarrierCorridor que matchee
/// los nodos/modo.
/// </summary>
public class GetCarriersForCorridorQueryHandler
    : IQueryHandler<GetCarriersForCorridorQuery, Result<IReadOnlyList<CarrierDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCarriersForCorridorQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<CarrierDto>>> HandleAsync(
        GetCarriersForCorridorQuery query,
        CancellationToken cancellationToken = default)
    {
        if (query.FromNodeId == Guid.Empty)
            return Result<IReadOnlyList<CarrierDto>>.Failure("FromNodeId is required");
        if (query.ToNodeId == Guid.Empty)
            return Result<IReadOnlyList<CarrierDto>>.Failure("ToNodeId is required");

        // An explicit TenantId in the query overrides the current tenant.
        var tenantId = query.TenantId ?? _tenantService.CurrentTenantId;
        // Corridors store the mode as the enum name, so the filter compares strings.
        var modeName = query.Mode.ToString();

        var candidates = await _context.CarrierCorridors
            .VisibleToTenant(tenantId)
            .Where(c => c.OriginNodeId == query.FromNodeId
                     && c.DestinationNodeId == query.ToNodeId
                     && c.Mode == modeName)
            .Select(c => new
            {
                c.CarrierId,
                c.Id,
                c.DailyCapacity,
                c.ValidFromEra,
                c.ValidToEra,
            })
            .ToListAsync(cancellationToken);

        // The era filter applies only when Era parses as a RailroadEra. A null or unknown Era
        // skips it and returns corridors of every era. It runs in memory because the bounds are
        // stored as strings.
        if (Enum.TryParse<RailroadEra>(query.Era, out var requestedEra))
        {
            candidates = candidates.Where(c => CorridorActiveInEra(requestedEra,
                                                                   c.ValidFromEra, c.ValidToEra))
                                   .ToList();
        }

        // Returning here also skips the carrier query with an empty id list.
        if (candidates.Count == 0)
            return Result<IReadOnlyList<CarrierDto>>.Success(
                Array.Empty<CarrierDto>());

        // Corridor de mayor DailyCapacity por carrier.
        var corridorByCarrier = candidates
            .GroupBy(c => c.CarrierId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(c => c.DailyCapacity).First());

        var carrierIds = corridorByCarrier.Keys.ToList();

        // Carriers not visible to the tenant are dropped without error, so the result can be
        // shorter than the number of keys.
        var carriers = await _context.Carriers
            .VisibleToTenant(tenantId)
            .Where(c => carrierIds.Contains(c.Id))
            .ToListAsync(cancellationToken);

        var dtos = carriers
            .Select(c =>
            {
                // The indexer cannot miss, because every carrier loaded was selected by a key of
                // this dictionary.
                var corridor = corridorByCarrier[c.Id];
                return new CarrierDto
                {
                    Id = c.Id,
                    OrganizationId = c.OrganizationId,
                    Name = c.Name,
                    ReportingMark = c.ReportingMark,
                    IataCode = c.IataCode,
                    ImoCode = c.ImoCode,
                    ModesOperatedJson = c.ModesOperatedJson,
                    FoundedYear = c.FoundedYear,
                    DissolvedYear = c.DissolvedYear,
                    ParentCorporationId = c.ParentCorporationId,
                    PlayerLayoutId = c.PlayerLayoutId,
                    IsNpc = c.IsNpc,
                    IsSynthesized = c.IsSynthesized,
                    ProvenanceSource = c.ProvenanceSource,
                    ProvenanceConfidence = c.ProvenanceConfidence,
                    SourceCitationId = c.SourceCitationId,
                    CorridorId = corridor.Id,
                    DailyCapacity = corridor.DailyCapacity,
                };
            })
            .OrderByDescending(d => d.DailyCapacity)
            .ToList();

        return Result<IReadOnlyList<CarrierDto>>.Success(dtos);
    }

    /// <summary>
    /// Era bounds are strings, so a bound that is null, empty or not a RailroadEra name leaves that
    /// side open. Comparison follows the enum's numeric order, and both bounds are inclusive: a
    /// corridor valid from A to C is active for A, B and C.
    /// </summary>
    private static bool CorridorActiveInEra(RailroadEra requestedEra, string validFromEra, string validToEra)
    {
        if (Enum.TryParse<RailroadEra>(validFromEra, out var from) && requestedEra < from)
            return false;
        if (Enum.TryParse<RailroadEra>(validToEra, out var to) && requestedEra > to)
            return false;
        return true;
    }
}
