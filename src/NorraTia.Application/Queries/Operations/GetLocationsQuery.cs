/*
 * Lists the non-deleted operations locations of one layout for the current organization, sorted by
 * Name, as summary OperationsLocationDto rows. The projection runs inside the database query, so
 * only the listed columns are read and no tracks are loaded. A layout with no locations gives
 * Success true with an empty list and TotalCount 0. A missing organization or any exception gives
 * Success false.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query for getting operations locations by layout ID
/// </summary>
public class GetLocationsQuery : IQuery<GetLocationsQueryResult>
{
    /// <summary>
    /// Layout whose locations are listed. The layout's existence is not checked, so an unknown id
    /// returns an empty list rather than a failure.
    /// </summary>
    public Guid LayoutId { get; set; }
}

/// <summary>
/// Result for the GetLocations query
/// </summary>
public class GetLocationsQueryResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Set to Locations.Count. No paging is applied, so this is the number of rows returned, not a
    /// count over a larger set.
    /// </summary>
    public int TotalCount { get; set; }
    public List<OperationsLocationDto> Locations { get; set; } = new();
}

/// <summary>
/// Query handler for getting operations locations by layout ID
/// </summary>
public class GetLocationsQueryHandler : IQueryHandler<GetLocationsQuery, GetLocationsQueryResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetLocationsQueryHandler> _logger;

    public GetLocationsQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetLocationsQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetLocationsQueryResult> HandleAsync(
        GetLocationsQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new GetLocationsQueryResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Because Entity Framework Core translates the Select, SubdivisionEntity needs no
            // Include. The explicit null test yields a null SubdivisionName for locations without
            // a subdivision.
            var locations = await _context.OperationsLocations
                .Where(l => l.LayoutId == query.LayoutId
                    && l.OrganizationId == tenantId.Value
                    && l.DeletedAt == null)
                .OrderBy(l => l.Name)
                .Select(l => new OperationsLocationDto
                {
                    Id = l.Id,
                    LayoutId = l.LayoutId,
                    Name = l.Name,
                    LocationType = l.LocationType.ToString(),
                    Division = l.Division,
                    SubdivisionId = l.SubdivisionId,
                    SubdivisionName = l.SubdivisionEntity != null ? l.SubdivisionEntity.Name : null,
                    TrackCount = l.TrackCount,
                    TotalCarCapacity = l.TotalCarCapacity,
                    CurrentCarCount = l.CurrentCarCount,
                    IsInterchange = l.IsInterchange,
                    InterchangeRailroad = l.InterchangeRailroad
                })
                .ToListAsync(cancellationToken);

            return new GetLocationsQueryResult
            {
                Success = true,
                Locations = locations,
                TotalCount = locations.Count
            };
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation, is logged with the layout id and returned as
            // a generic failure.
            _logger.LogError(ex, "Error querying locations for layout {LayoutId}", query.LayoutId);
            return new GetLocationsQueryResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving locations"
            };
        }
    }
}
