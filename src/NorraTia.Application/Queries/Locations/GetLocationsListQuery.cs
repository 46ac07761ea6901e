/*
 * Lists every location of the current tenant with its stored item count and a full path built from
 * its ancestors' names. Two queries load the locations and the per-location counts. The handler
 * then indexes locations by id, builds each DTO in memory, and sorts the result by display order
 * and then name.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Commands.Locations;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Locations;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Locations;

public class GetLocationsListQuery : IQuery<List<LocationListDto>>
{
}

public class GetLocationsListHandler : IQueryHandler<GetLocationsListQuery, List<LocationListDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ITenantService _tenantService;

    public GetLocationsListHandler(IUnitOfWork unitOfWork, ITenantService tenantService)
    {
        _unitOfWork = unitOfWork;
        _tenantService = tenantService;
    }

    public async Task<List<LocationListDto>> HandleAsync(GetLocationsListQuery query, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
        {
            return new List<LocationListDto>();
        }

        _unitOfWork.SetTenantId(organizationId);

        var locations = await _unitOfWork.Locations.QueryNoTracking()
            .OrderBy(l => l.DisplayOrder)
            .ThenBy(l => l.Name)
            .ToListAsync(cancellationToken);

        // Count items stored at each location in a single grouped query
        var itemCounts = await _unitOfWork.RollingStocks.QueryNoTracking()
            .Where(rs => rs.LocationId != null)
            .GroupBy(rs => rs.LocationId!.Value)
            .Select(g => new { LocationId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.LocationId, x => x.Count, cancellationToken);

        // This index serves both the parent-chain walk and the final sort.
        var byId = locations.ToDictionary(l => l.Id);

        var dtos = new List<LocationListDto>(locations.Count);
        foreach (var l in locations)
        {
            // Locations that hold no items are absent from itemCounts, so they get 0.
            var dto = new LocationListDto
            {
                Id = l.Id,
                Name = l.Name,
                Type = (int)l.Type,
                Code = l.Code,
                ParentLocationId = l.ParentLocationId,
                IsActive = l.IsActive,
                Capacity = l.Capacity,
                StoredItemCount = itemCounts.TryGetValue(l.Id, out var count) ? count : 0
            };

            // Build full path by walking up parent chain
            var pathSegments = new List<string> { l.Name };
            var current = l;
            // The walk stops at a location with no parent or at a parent id outside the loaded
            // set. For example, Shelf A under Room 1 under Depot collects Shelf A, Room 1, Depot.
            while (current.ParentLocationId.HasValue && byId.TryGetValue(current.ParentLocationId.Value, out var parent))
            {
                pathSegments.Add(parent.Name);
                current = parent;
            }
            // Segments are gathered child first, so they are reversed to give "Depot > Room 1 >
            // Shelf A".
            pathSegments.Reverse();
            dto.FullPath = string.Join(" > ", pathSegments);

            dtos.Add(dto);
        }

        // The DTO has no DisplayOrder, so the sort reads it back from the entity through byId.
        return dtos.OrderBy(x => byId[x.Id].DisplayOrder).ThenBy(x => x.Name).ToList();
    }
}
