/*
 * Returns the current organization's full log of rolling stock moves, newest first, as rows ready
 * for display. The projection to DTOs runs inside the database query, so names are read from
 * related rows without loading whole entities.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Locations;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Locations;

public class GetOrganizationLocationHistoryQuery : IQuery<List<LocationHistoryDto>>
{
    public GetOrganizationLocationHistoryQuery() { }
}

public class GetOrganizationLocationHistoryHandler : IQueryHandler<GetOrganizationLocationHistoryQuery, List<LocationHistoryDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ITenantService _tenantService;

    public GetOrganizationLocationHistoryHandler(IUnitOfWork unitOfWork, ITenantService tenantService)
    {
        _unitOfWork = unitOfWork;
        _tenantService = tenantService;
    }

    /// <summary>
    /// A missing related row does not cause a failure: a missing item shows as "Unknown Item",
    /// while a missing location or mover leaves that name null.
    /// </summary>
    public async Task<List<LocationHistoryDto>> HandleAsync(GetOrganizationLocationHistoryQuery query, CancellationToken cancellationToken = default)
    {
        var orgId = _tenantService.GetCurrentTenantId();
        // With no current tenant, it returns an empty list without querying.
        if (orgId == Guid.Empty) return new List<LocationHistoryDto>();
        
        // This is set before querying because the query below has no organization filter of its
        // own. No paging or limit is applied, so every entry is returned.
        _unitOfWork.SetTenantId(orgId);

        // Fetch location history entries, newest moves first
        return await _unitOfWork.LocationHistories.QueryNoTracking()
            .OrderByDescending(h => h.MovedAt)
            .Select(h => new LocationHistoryDto
            {
                Id = h.Id,
                OrganizationId = h.OrganizationId,
                RollingStockId = h.RollingStockId,
                RollingStockName = h.RollingStock != null
                    ? $"{h.RollingStock.ReportingMark} {h.RollingStock.RoadNumber} - {h.RollingStock.Name}"
                    : "Unknown Item",
                FromLocationId = h.FromLocationId,
                FromLocationName = h.FromLocation != null ? h.FromLocation.Name : null,
                ToLocationId = h.ToLocationId,
                ToLocationName = h.ToLocation != null ? h.ToLocation.Name : null,
                MovedById = h.MovedById,
                MovedByName = h.MovedBy != null
                    ? $"{h.MovedBy.FirstName} {h.MovedBy.LastName}"
                    : null,
                MovedAt = h.MovedAt,
                Reason = h.Reason
            })
            .ToListAsync(cancellationToken);
    }
}
