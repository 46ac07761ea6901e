/*
 * Manages an organization's locations and the movement of rolling stock between them, using an
 * injected database context. Reads skip rows whose DeletedAt is set and map entities to DTOs,
 * counting non-deleted rolling stock with one count query per location. Writes first check that
 * the referenced organization, parent or destination exists and belongs to the same organization,
 * then call entity methods and save. A move adds a history row and updates the item in a single
 * SaveChangesAsync. A missing target location gives null or false, while missing referenced
 * records and rule violations throw InvalidOperationException, which every method logs and
 * rethrows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Locations;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for hierarchical location tracking and management
/// </summary>
public class LocationService : ILocationService
{
    /// <summary>
    /// Every query and write goes through this one context. Entities loaded from it are tracked, so
    /// each change method calls entity methods and then SaveChangesAsync to persist its edits.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<LocationService> _logger;

    public LocationService(
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        ILogger<LocationService> logger)
    {
        _context = context;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    /// <summary>
    /// Yields null when the id is unknown or the row has DeletedAt set. Otherwise it loads the
    /// location with its direct parent, so ParentLocationName can be filled, and counts items in a
    /// second query.
    /// </summary>
    public async Task<LocationDto?> GetLocationByIdAsync(
        Guid locationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var location = await _context.Locations
                .Include(l => l.ParentLocation)
                .FirstOrDefaultAsync(l => l.Id == locationId && l.DeletedAt == null, cancellationToken);

            if (location == null)
                return null;

            // Counts only rolling stock whose LocationId is exactly this location and that is not
            // soft-deleted. Items in child locations are not included, so a parent whose three
            // children hold five items each still reports 0 unless items point at it directly.
            var itemCount = await _context.RollingStocks
                .CountAsync(r => r.LocationId == locationId && r.DeletedAt == null, cancellationToken);

            // LocationType is sent as the enum member name rather than its number, and FullPath
            // joins the path parts with " > ".
            return new LocationDto
            {
                Id = location.Id,
                OrganizationId = location.OrganizationId,
                Name = location.Name,
                Description = location.Description,
                ParentLocationId = location.ParentLocationId,
                ParentLocationName = location.ParentLocation?.Name,
                LocationType = location.Type.ToString(),
                Code = location.Code,
                DisplayOrder = location.DisplayOrder,
                IsActive = location.IsActive,
                Capacity = location.Capacity,
                ItemCount = itemCount,
                FullPath = location.GetFullPath(" > "),
                CreatedAt = location.CreatedAt,
                UpdatedAt = location.UpdatedAt
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting location {LocationId}", locationId);
            // A bare throw rethrows the same exception with its stack trace after logging, so
            // callers still get the original error type.
            throw;
        }
    }

    /// <summary>
    /// Returns the organization's non-deleted locations as list items, sorted by DisplayOrder and
    /// then by Name, so equal DisplayOrder values fall back to alphabetical order.
    /// </summary>
    public async Task<List<LocationListDto>> GetLocationsAsync(
        Guid organizationId,
        bool includeInactive = false,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var query = _context.Locations
                .Where(l => l.OrganizationId == organizationId && l.DeletedAt == null);

            // By default inactive locations are left out. Passing includeInactive as true returns
            // them as well, while soft-deleted rows stay excluded either way.
            if (!includeInactive)
                query = query.Where(l => l.IsActive);

            var locations = await query
                .Include(l => l.ParentLocation)
                .OrderBy(l => l.DisplayOrder)
                .ThenBy(l => l.Name)
                .ToListAsync(cancellationToken);

            var locationDtos = new List<LocationListDto>();

            // Each location costs one extra count query, awaited one after another, so a list of
            // 20 locations issues 21 database round trips in total.
            foreach (var location in locations)
            {
                var itemCount = await _context.RollingStocks
                    .CountAsync(r => r.LocationId == location.Id && r.DeletedAt == null, cancellationToken);

                locationDtos.Add(new LocationListDto
                {
                    Id = location.Id,
                    Name = location.Name,
                    Code = location.Code,
                    LocationType = location.Type.ToString(),
                    FullPath = location.GetFullPath(" > "),
                    IsActive = location.IsActive,
                    ItemCount = itemCount,
                    Capacity = location.Capacity,
                    CreatedAt = location.CreatedAt
                });
            }

            return locationDtos;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting locations for organization {OrganizationId}", organizationId);
            throw;
        }
    }

    /// <summary>
    /// Unlike GetLocationsAsync there is no IsActive filter, so inactive locations of the requested
    /// type are returned too.
    /// </summary>
    public async Task<List<LocationListDto>> GetLocationsByTypeAsync(
        Guid organizationId,
        int locationType,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The int is cast straight to the enum. A number with no named member is not rejected
            // by this cast and is used as it is in the filter.
            var locationTypeEnum = (LocationType)locationType;
            
            var locations = await _context.Locations
                .Where(l => l.OrganizationId == organizationId
                         && l.Type == locationTypeEnum
                         && l.DeletedAt == null)
                .Include(l => l.ParentLocation)
                .OrderBy(l => l.DisplayOrder)
                .ThenBy(l => l.Name)
                .ToListAsync(cancellationToken);

            var locationDtos = new List<LocationListDto>();

            foreach (var location in locations)
            {
                var itemCount = await _context.RollingStocks
                    .CountAsync(r => r.LocationId == location.Id && r.DeletedAt == null, cancellationToken);

                locationDtos.Add(new LocationListDto
                {
                    Id = location.Id,
                    Name = location.Name,
                    Code = location.Code,
                    LocationType = location.Type.ToString(),
                    FullPath = location.GetFullPath(" > "),
                    IsActive = location.IsActive,
                    ItemCount = itemCount,
                    Capacity = location.Capacity,
                    CreatedAt = location.CreatedAt
                });
            }

            return locationDtos;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting locations by type {LocationType} for organization {OrganizationId}",
                locationType, organizationId);
            throw;
        }
    }

    /// <summary>
    /// Despite the name, the result is flat: one DTO per non-deleted location in the organization,
    /// active or not, in DisplayOrder then Name order. The tree shape is carried only by each DTO's
    /// ParentLocationId.
    /// </summary>
    public async Task<List<LocationDto>> GetLocationHierarchyAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Get all locations for the organization
            var locations = await _context.Locations
                .Where(l => l.OrganizationId == organizationId && l.DeletedAt == null)
                .Include(l => l.ParentLocation)
                .OrderBy(l => l.DisplayOrder)
                .ThenBy(l => l.Name)
                .ToListAsync(cancellationToken);

            var locationDtos = new List<LocationDto>();

            // Item counts are per location only and are not summed up the hierarchy.
            foreach (var location in locations)
            {
                var itemCount = await _context.RollingStocks
                    .CountAsync(r => r.LocationId == location.Id && r.DeletedAt == null, cancellationToken);

                locationDtos.Add(new LocationDto
                {
                    Id = location.Id,
                    OrganizationId = location.OrganizationId,
                    Name = location.Name,
                    Description = location.Description,
                    ParentLocationId = location.ParentLocationId,
                    ParentLocationName = location.ParentLocation?.Name,
                    LocationType = location.Type.ToString(),
                    Code = location.Code,
                    DisplayOrder = location.DisplayOrder,
                    IsActive = location.IsActive,
                    Capacity = location.Capacity,
                    ItemCount = itemCount,
                    FullPath = location.GetFullPath(" > "),
                    CreatedAt = location.CreatedAt,
                    UpdatedAt = location.UpdatedAt
                });
            }

            return locationDtos;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting location hierarchy for organization {OrganizationId}", organizationId);
            throw;
        }
    }

    /// <summary>
    /// Checks run in order: the organization must exist and not be deleted, then any given parent
    /// must exist in that same organization, and only then is the entity built. A failed check
    /// therefore throws before anything is added to the context.
    /// </summary>
    public async Task<LocationDto> CreateLocationAsync(
        Guid organizationId,
        CreateLocationDto dto,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate organization exists
            var orgExists = await _context.Organizations
                .AnyAsync(o => o.Id == organizationId && o.DeletedAt == null, cancellationToken);

            if (!orgExists)
            {
                throw new InvalidOperationException($"Organization {organizationId} not found");
            }

            // Validate parent location if provided
            if (dto.ParentLocationId.HasValue)
            {
                // Requiring the parent's OrganizationId to match prevents a new location from
                // being attached under a location of another organization.
                var parentExists = await _context.Locations
                    .AnyAsync(l => l.Id == dto.ParentLocationId.Value &&
                                   l.OrganizationId == organizationId &&
                                   l.DeletedAt == null, cancellationToken);

                if (!parentExists)
                {
                    throw new InvalidOperationException($"Parent location {dto.ParentLocationId} not found");
                }
            }

            // Convert int to LocationType enum
            var locationType = (LocationType)dto.Type;
            
            // The int Type from the DTO is cast without a range check, the same way as in
            // GetLocationsByTypeAsync.
            var location = Location.Create(
                organizationId,
                dto.Name,
                locationType,
                dto.Description,
                dto.ParentLocationId,
                dto.Code);

            // Capacity is optional. When the DTO leaves it null, SetCapacity is not called and the
            // entity keeps whatever Location.Create gave it.
            if (dto.Capacity.HasValue)
            {
                location.SetCapacity(dto.Capacity.Value);
            }

            await _context.Locations.AddAsync(location, cancellationToken);
            // The add and the save happen together, so the returned Id and timestamps are those of
            // the stored row.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Created location {LocationId} in organization {OrganizationId}",
                location.Id, organizationId);

            // The reply is built without further queries. ParentLocationName is null and FullPath
            // is just the Name even when a parent was given, and ItemCount is 0 because nothing
            // can point at the new location yet. GetLocationByIdAsync returns the parent name and
            // the joined path.
            return new LocationDto
            {
                Id = location.Id,
                OrganizationId = location.OrganizationId,
                Name = location.Name,
                Description = location.Description,
                ParentLocationId = location.ParentLocationId,
                ParentLocationName = null,
                LocationType = location.Type.ToString(),
                Code = location.Code,
                DisplayOrder = location.DisplayOrder,
                IsActive = location.IsActive,
                Capacity = location.Capacity,
                ItemCount = 0,
                FullPath = location.Name,
                CreatedAt = location.CreatedAt,
                UpdatedAt = location.UpdatedAt
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating location in organization {OrganizationId}", organizationId);
            throw;
        }
    }

    /// <summary>
    /// Returns null when the location is missing or soft-deleted, and throws on rule violations.
    /// Name, description, type and code are always overwritten from the DTO, while parent and
    /// capacity are only touched when they differ.
    /// </summary>
    public async Task<LocationDto?> UpdateLocationAsync(
        Guid locationId,
        UpdateLocationDto dto,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var location = await _context.Locations
                .Include(l => l.ParentLocation)
                .FirstOrDefaultAsync(l => l.Id == locationId && l.DeletedAt == null, cancellationToken);

            if (location == null)
                return null;

            // Validate parent if changed
            if (dto.ParentLocationId != location.ParentLocationId)
            {
                // Parent checks run only when the parent actually changes and a new one is given.
                // Clearing the parent to null makes the location a root and needs no check.
                if (dto.ParentLocationId.HasValue)
                {
                    var parentExists = await _context.Locations
                        .AnyAsync(l => l.Id == dto.ParentLocationId.Value &&
                                       l.OrganizationId == location.OrganizationId &&
                                       l.DeletedAt == null, cancellationToken);

                    if (!parentExists)
                    {
                        throw new InvalidOperationException($"Parent location {dto.ParentLocationId} not found");
                    }

                    // Walk up from the new parent; the location must not appear among its ancestors
                    var ancestorId = dto.ParentLocationId;
                    // The visited set stops the walk if stored parent links already form a loop.
                    // Add returns false for an id seen before, which ends the while condition
                    // instead of cycling forever.
                    var visited = new HashSet<Guid>();
                    // Example: A is the parent of B, and B is the parent of C. Moving A under C
                    // starts at C, reads C's parent B, then B's parent A; A equals locationId, so
                    // the move is refused. Reaching a root, whose parent is null, ends the walk
                    // and allows the move.
                    while (ancestorId.HasValue && visited.Add(ancestorId.Value))
                    {
                        if (ancestorId.Value == locationId)
                        {
                            throw new InvalidOperationException("A location cannot be moved under itself or one of its descendants");
                        }

                        // The current id is copied into a plain Guid local, so the query compares
                        // against a fixed value rather than the nullable variable that this same
                        // statement reassigns.
                        var currentId = ancestorId.Value;
                        // FirstOrDefaultAsync over a nullable column gives null when no row
                        // matches, which also ends the walk. This lookup does not filter on
                        // DeletedAt, so soft-deleted ancestors are still followed.
                        ancestorId = await _context.Locations
                            .Where(l => l.Id == currentId)
                            .Select(l => l.ParentLocationId)
                            .FirstOrDefaultAsync(cancellationToken);
                    }
                }
            }

            // Convert int to LocationType enum
            var locationType = (LocationType)dto.Type;
            
            location.Update(dto.Name, dto.Description, locationType, dto.Code);

            // This second comparison is against the parent still stored on the entity, so
            // MoveToParent is called only when the DTO names a different parent, null included.
            if (dto.ParentLocationId != location.ParentLocationId)
            {
                location.MoveToParent(dto.ParentLocationId);
            }

            // A null Capacity in the DTO differs from a set capacity and is passed to SetCapacity
            // as null, so leaving it out of an update does not keep the old value.
            if (dto.Capacity != location.Capacity)
            {
                location.SetCapacity(dto.Capacity);
            }

            // One SaveChangesAsync writes the field updates, the parent change and the capacity
            // change together.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Updated location {LocationId}", locationId);

            // The count is taken after saving and depends only on the location id, so it matches
            // what GetLocationByIdAsync would report.
            var itemCount = await _context.RollingStocks
                .CountAsync(r => r.LocationId == locationId && r.DeletedAt == null, cancellationToken);

            return new LocationDto
            {
                Id = location.Id,
                OrganizationId = location.OrganizationId,
                Name = location.Name,
                Description = location.Description,
                ParentLocationId = location.ParentLocationId,
                ParentLocationName = location.ParentLocation?.Name,
                LocationType = location.Type.ToString(),
                Code = location.Code,
                DisplayOrder = location.DisplayOrder,
                IsActive = location.IsActive,
                Capacity = location.Capacity,
                ItemCount = itemCount,
                FullPath = location.GetFullPath(" > "),
                CreatedAt = location.CreatedAt,
                UpdatedAt = location.UpdatedAt
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating location {LocationId}", locationId);
            throw;
        }
    }

    /// <summary>
    /// Returns false for a missing or already-deleted location. A location that still holds
    /// non-deleted items or has non-deleted children throws instead. The item check runs first, so
    /// a location with both gets the items message.
    /// </summary>
    public async Task<bool> DeleteLocationAsync(
        Guid locationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var location = await _context.Locations
                .FirstOrDefaultAsync(l => l.Id == locationId && l.DeletedAt == null, cancellationToken);

            if (location == null)
                return false;

            // Check if location has items
            var hasItems = await _context.RollingStocks
                .AnyAsync(r => r.LocationId == locationId && r.DeletedAt == null, cancellationToken);

            if (hasItems)
            {
                throw new InvalidOperationException("Cannot delete location that contains items. Move items first.");
            }

            // Check if location has children
            var hasChildren = await _context.Locations
                .AnyAsync(l => l.ParentLocationId == locationId && l.DeletedAt == null, cancellationToken);

            if (hasChildren)
            {
                throw new InvalidOperationException("Cannot delete location that has child locations. Delete children first.");
            }

            // Delete is reached only when both checks pass, and the following save writes the
            // change.
            location.Delete();
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Deleted location {LocationId}", locationId);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting location {LocationId}", locationId);
            throw;
        }
    }

    /// <summary>
    /// Returns false when the location is missing or soft-deleted. Otherwise Activate is called and
    /// saved without first checking the current state, so activating an already active location
    /// still saves and returns true.
    /// </summary>
    public async Task<bool> ActivateLocationAsync(
        Guid locationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var location = await _context.Locations
                .FirstOrDefaultAsync(l => l.Id == locationId && l.DeletedAt == null, cancellationToken);

            if (location == null)
                return false;

            location.Activate();
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Activated location {LocationId}", locationId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error activating location {LocationId}", locationId);
            throw;
        }
    }

    /// <summary>
    /// Mirrors ActivateLocationAsync. Deactivation changes only this location and leaves its
    /// children and items as they are. The location then drops out of GetLocationsAsync by default
    /// and out of the ActiveLocations statistic.
    /// </summary>
    public async Task<bool> DeactivateLocationAsync(
        Guid locationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var location = await _context.Locations
                .FirstOrDefaultAsync(l => l.Id == locationId && l.DeletedAt == null, cancellationToken);

            if (location == null)
                return false;

            location.Deactivate();
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Deactivated location {LocationId}", locationId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deactivating location {LocationId}", locationId);
            throw;
        }
    }

    /// <summary>
    /// The item must belong to the given organization and not be deleted. A destination, when
    /// given, must be a non-deleted location of the same organization. A null ToLocationId moves
    /// the item out of any location. A move to the location the item already has is not stopped and
    /// still writes a history row.
    /// </summary>
    public async Task<LocationHistoryDto> MoveItemAsync(
        Guid organizationId,
        Guid userId,
        MoveItemDto dto,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Validate rolling stock exists
            var rollingStock = await _context.RollingStocks
                .FirstOrDefaultAsync(r => r.Id == dto.RollingStockId &&
                                         r.OrganizationId == organizationId &&
                                         r.DeletedAt == null, cancellationToken);

            if (rollingStock == null)
            {
                throw new InvalidOperationException($"Rolling stock {dto.RollingStockId} not found");
            }

            // Validate destination location if provided
            if (dto.ToLocationId.HasValue)
            {
                // Only existence, organization and DeletedAt are checked, so an inactive location
                // is accepted as a destination, and capacity is not checked.
                var locationExists = await _context.Locations
                    .AnyAsync(l => l.Id == dto.ToLocationId.Value &&
                                   l.OrganizationId == organizationId &&
                                   l.DeletedAt == null, cancellationToken);

                if (!locationExists)
                {
                    throw new InvalidOperationException($"Destination location {dto.ToLocationId} not found");
                }
            }

            // The old location must be read before UpdateLocation changes it, because it becomes
            // both the history's source and the logged FromLocationId.
            var fromLocationId = rollingStock.LocationId;

            // Create history record
            var history = LocationHistory.Create(
                organizationId,
                dto.RollingStockId,
                fromLocationId,
                dto.ToLocationId,
                userId,
                DateTime.UtcNow,
                dto.Reason,
                null);

            // The history row is only added to the context here; nothing is written until the save
            // below.
            await _context.LocationHistories.AddAsync(history, cancellationToken);

            // Update rolling stock location
            rollingStock.UpdateLocation(
                dto.ToLocationId,
                null);

            // This one call writes the history row and the item's new location together. EF Core
            // wraps SaveChangesAsync in a single transaction by default on relational databases.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Moved item {RollingStockId} from location {FromLocationId} to {ToLocationId}",
                dto.RollingStockId, fromLocationId, dto.ToLocationId);

            // Get related entities for DTO
            Location? fromLocation = null;
            // Names for the reply are looked up after saving, and these lookups do not filter on
            // DeletedAt. If the user lookup finds nothing, MovedByName is null.
            Location? toLocation = null;

            if (fromLocationId.HasValue)
            {
                fromLocation = await _context.Locations
                    .FirstOrDefaultAsync(l => l.Id == fromLocationId.Value, cancellationToken);
            }

            if (dto.ToLocationId.HasValue)
            {
                toLocation = await _context.Locations
                    .FirstOrDefaultAsync(l => l.Id == dto.ToLocationId.Value, cancellationToken);
            }

            var movedBy = await _context.Users
                .FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);

            // MovedAt comes from the history row, so it is the UtcNow value captured when the
            // record was created.
            return new LocationHistoryDto
            {
                Id = history.Id,
                RollingStockId = dto.RollingStockId,
                RollingStockName = rollingStock.Name,
                FromLocationId = fromLocationId,
                FromLocationName = fromLocation?.Name,
                ToLocationId = dto.ToLocationId,
                ToLocationName = toLocation?.Name,
                MovedById = userId,
                MovedByName = movedBy?.DisplayName,
                MovedAt = history.MovedAt,
                Reason = dto.Reason
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error moving item {RollingStockId} to location {ToLocationId}",
                dto.RollingStockId, dto.ToLocationId);
            throw;
        }
    }

    /// <summary>
    /// Finds moves that started or ended at this location, newest first, and keeps at most limit
    /// rows. The default of 50 returns the 50 most recent moves, and a limit of 0 returns an empty
    /// list.
    /// </summary>
    public async Task<List<LocationHistoryDto>> GetLocationHistoryAsync(
        Guid locationId,
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var history = await _context.LocationHistories
                .Where(h => (h.FromLocationId == locationId || h.ToLocationId == locationId) && h.DeletedAt == null)
                .Include(h => h.RollingStock)
                .Include(h => h.FromLocation)
                .Include(h => h.ToLocation)
                .Include(h => h.MovedBy)
                .OrderByDescending(h => h.MovedAt)
                .Take(limit)
                .ToListAsync(cancellationToken);

            // The mapping runs in memory after the query. When the RollingStock navigation is
            // null, the name falls back to "Unknown"; missing locations or a missing user leave
            // their names null.
            return history.Select(h => new LocationHistoryDto
            {
                Id = h.Id,
                RollingStockId = h.RollingStockId,
                RollingStockName = h.RollingStock?.Name ?? "Unknown",
                FromLocationId = h.FromLocationId,
                FromLocationName = h.FromLocation?.Name,
                ToLocationId = h.ToLocationId,
                ToLocationName = h.ToLocation?.Name,
                MovedById = h.MovedById,
                MovedByName = h.MovedBy?.DisplayName,
                MovedAt = h.MovedAt,
                Reason = h.Reason
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting location history for location {LocationId}", locationId);
            throw;
        }
    }

    /// <summary>
    /// Returns every non-deleted move for one item, newest first, with no limit, so the list grows
    /// with the item's full movement record.
    /// </summary>
    public async Task<List<LocationHistoryDto>> GetItemMovementHistoryAsync(
        Guid rollingStockId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var history = await _context.LocationHistories
                .Where(h => h.RollingStockId == rollingStockId && h.DeletedAt == null)
                .Include(h => h.RollingStock)
                .Include(h => h.FromLocation)
                .Include(h => h.ToLocation)
                .Include(h => h.MovedBy)
                .OrderByDescending(h => h.MovedAt)
                .ToListAsync(cancellationToken);

            return history.Select(h => new LocationHistoryDto
            {
                Id = h.Id,
                RollingStockId = h.RollingStockId,
                RollingStockName = h.RollingStock?.Name ?? "Unknown",
                FromLocationId = h.FromLocationId,
                FromLocationName = h.FromLocation?.Name,
                ToLocationId = h.ToLocationId,
                ToLocationName = h.ToLocation?.Name,
                MovedById = h.MovedById,
                MovedByName = h.MovedBy?.DisplayName,
                MovedAt = h.MovedAt,
                Reason = h.Reason
            }).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting item movement history for item {RollingStockId}", rollingStockId);
            throw;
        }
    }

    /// <summary>
    /// Builds a fixed set of named counters for one organization: total, active and inactive
    /// locations, total items, items with and without a location, and locations near capacity. The
    /// inactive and without-location counts come from subtraction rather than from queries.
    /// </summary>
    public async Task<Dictionary<string, int>> GetLocationStatisticsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var stats = new Dictionary<string, int>();

            // Total locations
            var totalLocations = await _context.Locations
                .CountAsync(l => l.OrganizationId == organizationId && l.DeletedAt == null, cancellationToken);
            
            stats["TotalLocations"] = totalLocations;

            // Active locations
            var activeLocations = await _context.Locations
                .CountAsync(l => l.OrganizationId == organizationId && l.IsActive && l.DeletedAt == null, cancellationToken);
            
            // Inactive is computed as total minus active, so 12 locations of which 9 are active
            // give 3.
            stats["ActiveLocations"] = activeLocations;

            // Inactive locations
            stats["InactiveLocations"] = totalLocations - activeLocations;

            // Total items
            var totalItems = await _context.RollingStocks
                .CountAsync(r => r.OrganizationId == organizationId && r.DeletedAt == null, cancellationToken);
            
            stats["TotalItems"] = totalItems;

            // Items with location assigned
            var itemsWithLocation = await _context.RollingStocks
                .CountAsync(r => r.OrganizationId == organizationId && 
                               r.LocationId != null && 
                               r.DeletedAt == null, cancellationToken);
            
            // Items without a location use the same subtraction: 40 items with 31 assigned give 9.
            stats["ItemsWithLocation"] = itemsWithLocation;

            // Items without location
            stats["ItemsWithoutLocation"] = totalItems - itemsWithLocation;

            // Locations near capacity (if capacity is set, check if 90% or more full)
            var locationsWithCapacity = await _context.Locations
                .Where(l => l.OrganizationId == organizationId && 
                           l.Capacity != null && 
                           l.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // Only locations with a capacity set are checked, each with its own count query. The
            // test multiplies capacity by 0.9 as a double. Capacity 10 needs 9 items, capacity 15
            // gives 13.5 so 14 items are needed, and capacity 0 gives 0, so even an empty location
            // counts.
            int nearCapacityCount = 0;
            foreach (var location in locationsWithCapacity)
            {
                var itemCount = await _context.RollingStocks
                    .CountAsync(r => r.LocationId == location.Id && r.DeletedAt == null, cancellationToken);
                
                // The query filter already guarantees HasValue. Checking it again here keeps the
                // read of Capacity.Value from throwing.
                if (location.Capacity.HasValue && itemCount >= location.Capacity.Value * 0.9)
                {
                    nearCapacityCount++;
                }
            }

            stats["LocationsNearCapacity"] = nearCapacityCount;

            // Keys are fixed strings, so callers read entries such as "LocationsNearCapacity" by
            // name.
            return stats;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting location statistics for organization {OrganizationId}", organizationId);
            throw;
        }
    }
}
