/*
 * Returns the move history of one rolling stock item for the current tenant, newest move first.
 * The handler reads the tenant id, hands it to the unit of work before any query runs, and then
 * projects history rows into DTOs inside the database query.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Commands.Locations;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Locations;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Locations;

public class GetLocationHistoryByItemQuery : IQuery<List<LocationHistoryDto>>
{
    public Guid RollingStockId { get; set; }
}

public class GetLocationHistoryByItemHandler : IQueryHandler<GetLocationHistoryByItemQuery, List<LocationHistoryDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ITenantService _tenantService;

    public GetLocationHistoryByItemHandler(IUnitOfWork unitOfWork, ITenantService tenantService)
    {
        _unitOfWork = unitOfWork;
        _tenantService = tenantService;
    }

    public async Task<List<LocationHistoryDto>> HandleAsync(GetLocationHistoryByItemQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // If there is no current tenant, the caller gets an empty list rather than an error.
        if (organizationId == Guid.Empty)
        {
            return new List<LocationHistoryDto>();
        }

        // This call comes before the query because the query below filters only by item and never
        // by organization.
        _unitOfWork.SetTenantId(organizationId);

        // An unknown item id matches no rows and yields an empty list.
        return await _unitOfWork.LocationHistories.QueryNoTracking()
            .Where(h => h.RollingStockId == query.RollingStockId)
            .OrderByDescending(h => h.MovedAt)
            .Select(h => new LocationHistoryDto
            {
                Id = h.Id,
                OrganizationId = h.OrganizationId,
                RollingStockId = h.RollingStockId,
                FromLocationId = h.FromLocationId,
                ToLocationId = h.ToLocationId,
                MovedById = h.MovedById,
                MovedAt = h.MovedAt,
                Reason = h.Reason
            })
            .ToListAsync(cancellationToken);
    }
}
