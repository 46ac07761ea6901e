/*
 * Builds the current organization's storage locations into a sorted tree of DTOs. It loads every
 * location and a per-location count of rolling stock in two read-only queries, then works in
 * memory. Each entity is mapped to a DTO, and a lookup by id supplies each parent's name and a
 * root-to-leaf path. Each DTO is then attached to its parent's child list, and every level of the
 * tree is sorted. When there is no current tenant, it returns an empty list instead of an error.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Locations;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Locations;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Locations;

public class GetLocationTreeHandler : IQueryHandler<GetLocationTreeQuery, List<LocationDto>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetLocationTreeHandler> _logger;

    public GetLocationTreeHandler(
        IUnitOfWork unitOfWork, 
        ITenantService tenantService, 
        ILogger<GetLocationTreeHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<List<LocationDto>> HandleAsync(GetLocationTreeQuery query, CancellationToken cancellationToken = default)
    {
        var orgId = _tenantService.GetCurrentTenantId();
        if (orgId == Guid.Empty) return new List<LocationDto>();
        
        // This must run before the queries below, which have no organization filter of their own.
        _unitOfWork.SetTenantId(orgId);

        // Fetch all locations for this organization (using NoTracking for read-only tree performance)
        var flatList = await _unitOfWork.Locations.QueryNoTracking()
            .OrderBy(l => l.DisplayOrder)
            .ThenBy(l => l.Name)
            .ToListAsync(cancellationToken);

        // Grab aggregate counts of items in one efficient DB query
        var itemCounts = await _unitOfWork.RollingStocks.QueryNoTracking()
            .Where(rs => rs.LocationId != null)
            .GroupBy(rs => rs.LocationId!.Value)
            .Select(g => new { LocationId = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.LocationId, x => x.Count, cancellationToken);

        // Build map of all records for fast parent resolution
        var locationMap = flatList.ToDictionary(l => l.Id);

        // Map entities to DTOs
        var dtoMap = new Dictionary<Guid, LocationDto>();
        
        foreach (var loc in flatList)
        {
            // StoredItemCount counts only items stored directly at this location, not in its
            // descendants, and a location with no items has no entry in the dictionary, so it gets
            // 0.
            dtoMap[loc.Id] = new LocationDto
            {
                Id = loc.Id,
                OrganizationId = loc.OrganizationId,
                Name = loc.Name,
                Description = loc.Description,
                ParentLocationId = loc.ParentLocationId,
                Type = (int)loc.Type,
                Code = loc.Code,
                DisplayOrder = loc.DisplayOrder,
                IsActive = loc.IsActive,
                Capacity = loc.Capacity,
                Metadata = loc.Metadata,
                CreatedAt = loc.CreatedAt,
                UpdatedAt = loc.UpdatedAt,
                StoredItemCount = loc.Id != Guid.Empty && itemCounts.TryGetValue(loc.Id, out var count) ? count : 0
            };
        }

        // Construct hierarchies and populate FullPath string
        foreach (var loc in flatList)
        {
            var dto = dtoMap[loc.Id];
            
            // Set ParentLocationName if exists
            dto.ParentLocationName = loc.ParentLocationId != null && locationMap.TryGetValue(loc.ParentLocationId.Value, out var parent) 
                ? parent.Name 
                : null;

            // Calculate FullPath (e.g. "Railyard > Track 1 > Side A")
            var ancestors = new Stack<string>();
            var current = loc;
            ancestors.Push(loc.Name);
            
            // The loop walks up the parent links and pushes each ancestor, so the root ends on top
            // of the stack, and string.Join reads from the top down, giving root to leaf: Side A
            // under Track 1 under Railyard pushes Side A, Track 1, Railyard and joins to Railyard
            // > Track 1 > Side A. The walk stops at the first parent id that is not among the
            // loaded locations.
            while (current.ParentLocationId != null && locationMap.TryGetValue(current.ParentLocationId.Value, out var p))
            {
                ancestors.Push(p.Name);
                current = p;
            }
            dto.FullPath = string.Join(" > ", ancestors);
        }

        // Structure into tree format (root nodes containing nested children collections)
        var rootNodes = new List<LocationDto>();
        foreach (var dto in dtoMap.Values)
        {
            // A location whose parent id is null, or does not match a loaded location, becomes a
            // root, so no node is left out of the result.
            if (dto.ParentLocationId != null && dtoMap.TryGetValue(dto.ParentLocationId.Value, out var parentDto))
            {
                parentDto.ChildLocations.Add(dto);
            }
            else
            {
                rootNodes.Add(dto);
            }
        }

        // Sort recursively
        void SortNodes(List<LocationDto> nodes)
        {
            // Dictionary values have no guaranteed order, so each level is sorted again here by
            // DisplayOrder and then by name, ignoring case. For example, order 1 "b" and order 1
            // "A" tie on order, so "A" goes first, while order 0 comes before order 1 whatever the
            // names.
            nodes.Sort((a, b) =>
            {
                var cmp = a.DisplayOrder.CompareTo(b.DisplayOrder);
                if (cmp == 0)
                {
                    return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                }
                return cmp;
            });

            foreach (var node in nodes)
            {
                // It makes one recursive call per level, so every child list down to the leaves
                // gets sorted.
                SortNodes(node.ChildLocations);
            }
        }

        SortNodes(rootNodes);

        return rootNodes;
    }
}
