/*
 * Fetches the rate cards for one commodity and transport mode within a tenant, with
 * carrier-specific cards placed ahead of organization defaults. The handler checks the commodity
 * code and resolves the tenant. It then runs one filtered, projected database query and reorders
 * the rows in memory before wrapping them in a Result.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Q3+: filters by ERA or DistanceBand if those params are nonnull.
/// No-filter calls return the broadest matching set (commodity + mode + org).
/// </summary>
public record GetCarrierRateCardQuery : IQuery<Result<IReadOnlyList<CarrierRateCardDto>>>
{
    /// <summary>
    /// When null, the carrier filter below matches only rows whose CarrierId is also null, so just
    /// the organization defaults come back.
    /// </summary>
    public Guid? CarrierId { get; init; }
    public string CommodityCode { get; init; } = string.Empty;
    public EconomyMode Mode { get; init; }
    public string? DistanceBandKm { get; init; }
    public string? Era { get; init; }
    public Guid? TenantId { get; init; }
}

public class GetCarrierRateCardQueryHandler : IQueryHandler<GetCarrierRateCardQuery, Result<IReadOnlyList<CarrierRateCardDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetCarrierRateCardQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<CarrierRateCardDto>>> HandleAsync(GetCarrierRateCardQuery query, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(query.CommodityCode))
            return Result<IReadOnlyList<CarrierRateCardDto>>.Failure("CommodityCode is required");

        // An explicit TenantId on the query takes precedence over the current tenant.
        var tenant = query.TenantId ?? _tenantService.CurrentTenantId;
        // Rows store the mode as text, so the enum is compared by its name, not its numeric value.
        var modeName = query.Mode.ToString();

        var rows = await _context.CarrierRateCards
            .VisibleToTenant(tenant)
            .Where(r => r.CommodityCode == query.CommodityCode
                     && r.Mode == modeName)
            .Where(r => r.CarrierId == query.CarrierId || r.CarrierId == null)
            .Where(r => query.DistanceBandKm == null || r.DistanceBandKm == query.DistanceBandKm)
            .Where(r => query.Era == null || r.Era == query.Era)
            .Select(r => new CarrierRateCardDto
            {
                Id = r.Id,
                OrganizationId = r.OrganizationId,
                CarrierId = r.CarrierId,
                CommodityCode = r.CommodityCode,
                Mode = r.Mode,
                DistanceBandKm = r.DistanceBandKm,
                Era = r.Era,
                RatePerTonKm = r.RatePerTonKm,
                RatePerTeu = r.RatePerTeu,
                RatePerLoadedCar = r.RatePerLoadedCar,
                RatePerPassengerKm = r.RatePerPassengerKm,
                EffectiveFromYear = r.EffectiveFromYear,
                EffectiveToYear = r.EffectiveToYear,
                IsSynthesized = r.IsSynthesized,
                ProvenanceSource = r.ProvenanceSource,
                ProvenanceConfidence = r.ProvenanceConfidence,
                SourceCitationId = r.SourceCitationId,
            })
            .ToListAsync(cancellationToken);

        // Q16 ordering: carrier-specific wins over org default. Stable sort by
        // (CarrierId is null) ascending — carrier-specific rows (non-null) come first.
        // Q17 + Q18: no-filter behaviour — across multiple bands/eras, rows are kept.
        var ordered = rows.OrderByDescending(c => c.CarrierId.HasValue).ToList();
        // In the five-row example the three C rows come first and the two defaults follow, each
        // group keeping the order the query returned; no match gives a successful empty list.
        return Result<IReadOnlyList<CarrierRateCardDto>>.Success(ordered);
    }
}
