/*
 * Lists one carrier's shipment legs, soonest scheduled start first, optionally limited to one
 * status. The caller's tenant comes from the query or the tenant service and is applied through
 * VisibleToTenant before the carrier and status filters. The matching rows are mapped with
 * ShipmentProjections.MapLeg, and no row limit is applied.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// A carrier's ShipmentLeg work queue, ordered by scheduled start
/// and optionally filtered by status. Tenant-scoped via the VisibleToTenant extension.
/// </summary>
public record GetShipmentLegsByCarrierQuery : IQuery<Result<IReadOnlyList<ShipmentLegDto>>>
{
    public Guid CarrierId { get; init; }
    public ShipmentLegStatus? StatusFilter { get; init; }
    public Guid? TenantId { get; init; }
}

public class GetShipmentLegsByCarrierQueryHandler : IQueryHandler<GetShipmentLegsByCarrierQuery, Result<IReadOnlyList<ShipmentLegDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetShipmentLegsByCarrierQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<ShipmentLegDto>>> HandleAsync(GetShipmentLegsByCarrierQuery query, CancellationToken cancellationToken = default)
    {
        // An empty CarrierId is rejected before any database query is made.
        if (query.CarrierId == Guid.Empty)
            return Result<IReadOnlyList<ShipmentLegDto>>.Failure("CarrierId is required");

        // An explicit TenantId wins. Otherwise the ambient tenant is passed to VisibleToTenant,
        // even when it is null.
        var tenantId = query.TenantId ?? _tenantService.CurrentTenantId;
        // Status is compared by enum name because the leg's Status is stored as a string. A null
        // filter matches every status.
        var statusName = query.StatusFilter?.ToString();

        var legs = await _context.ShipmentLegs
            .VisibleToTenant(tenantId)
            .Where(l => l.CarrierId == query.CarrierId)
            .Where(l => statusName == null || l.Status == statusName)
            .OrderBy(l => l.ScheduledStartSimDate)
            .ToListAsync(cancellationToken);

        // Finding no matching legs still returns Success with an empty list.
        return Result<IReadOnlyList<ShipmentLegDto>>.Success(
            legs.Select(ShipmentProjections.MapLeg).ToList());
    }
}
