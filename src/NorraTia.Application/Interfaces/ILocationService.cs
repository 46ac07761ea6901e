using NorraTia.Application.DTOs.Locations;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for managing physical locations and item movement tracking
/// </summary>
public interface ILocationService
{
    /// <summary>
    /// Gets a location by ID
    /// </summary>
    Task<LocationDto> GetLocationByIdAsync(Guid locationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all locations for an organization
    /// </summary>
    Task<List<LocationListDto>> GetLocationsAsync(Guid organizationId, bool includeInactive = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets locations by type
    /// </summary>
    Task<List<LocationListDto>> GetLocationsByTypeAsync(Guid organizationId, int locationType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets location hierarchy (tree structure)
    /// </summary>
    Task<List<LocationDto>> GetLocationHierarchyAsync(Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new location
    /// </summary>
    Task<LocationDto> CreateLocationAsync(Guid organizationId, CreateLocationDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing location
    /// </summary>
    Task<LocationDto> UpdateLocationAsync(Guid locationId, UpdateLocationDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a location (soft delete if used in history)
    /// </summary>
    Task<bool> DeleteLocationAsync(Guid locationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates a location
    /// </summary>
    Task<bool> ActivateLocationAsync(Guid locationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates a location
    /// </summary>
    Task<bool> DeactivateLocationAsync(Guid locationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves an item to a new location
    /// </summary>
    Task<LocationHistoryDto> MoveItemAsync(Guid organizationId, Guid userId, MoveItemDto dto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets location history for a location
    /// </summary>
    Task<List<LocationHistoryDto>> GetLocationHistoryAsync(Guid locationId, int limit = 50, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets movement history for a specific rolling stock item
    /// </summary>
    Task<List<LocationHistoryDto>> GetItemMovementHistoryAsync(Guid rollingStockId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets location summary statistics
    /// </summary>
    Task<Dictionary<string, int>> GetLocationStatisticsAsync(Guid organizationId, CancellationToken cancellationToken = default);
}
