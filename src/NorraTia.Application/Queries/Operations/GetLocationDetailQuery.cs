/*
 * Defines the detail query for one operations location, its result envelope and the handler that
 * fills it. The handler requires an organization context, then loads the location with its
 * non-deleted tracks and its subdivision. A second query reads every non-deleted industry on the
 * location's layout. Both queries are filtered by the current organization. The pieces are
 * flattened into an OperationsLocationDetailDto with tracks ordered by SortOrder, and failures are
 * reported through Success and ErrorMessage, never thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query for getting an operations location with tracks and industries
/// </summary>
public class GetLocationDetailQuery : IQuery<GetLocationDetailQueryResult>
{
    /// <summary>
    /// Id of the location to read. An id belonging to another organization, or to a soft-deleted
    /// location, yields the "Location not found" failure.
    /// </summary>
    public Guid LocationId { get; set; }
}

/// <summary>
/// Result for the GetLocationDetail query
/// </summary>
public class GetLocationDetailQueryResult
{
    /// <summary>
    /// True only when Location has been set. On failure ErrorMessage holds a caller-facing message
    /// and Location stays null.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public OperationsLocationDetailDto? Location { get; set; }
}

/// <summary>
/// Query handler for getting an operations location with tracks and industries
/// </summary>
public class GetLocationDetailQueryHandler : IQueryHandler<GetLocationDetailQuery, GetLocationDetailQueryResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetLocationDetailQueryHandler> _logger;

    public GetLocationDetailQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetLocationDetailQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetLocationDetailQueryResult> HandleAsync(
        GetLocationDetailQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Checked first so neither database query runs without an organization; the value
            // scopes both queries.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new GetLocationDetailQueryResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Tracks are filtered to non-deleted ones by the Include. SubdivisionEntity is loaded
            // in the same round trip so SubdivisionName can be read from it below.
            var location = await _context.OperationsLocations
                .Include(l => l.Tracks.Where(t => t.DeletedAt == null))
                .Include(l => l.SubdivisionEntity)
                .FirstOrDefaultAsync(
                    l => l.Id == query.LocationId && l.OrganizationId == tenantId.Value && l.DeletedAt == null,
                    cancellationToken);

            // Covers an unknown id, a soft-deleted location and a location of another organization
            // alike.
            if (location == null)
            {
                return new GetLocationDetailQueryResult
                {
                    Success = false,
                    ErrorMessage = "Location not found"
                };
            }

            // Load industries on the same layout as this operations location
            var industries = await _context.LayoutIndustries
                .Where(i => i.LayoutId == location.LayoutId
                    && i.OrganizationId == tenantId.Value
                    && i.DeletedAt == null)
                .Select(i => new LocationIndustryDto
                {
                    Id = i.Id,
                    Name = i.Name,
                    IndustryType = i.IndustryType,
                    SpotCapacity = i.SpotCapacity,
                    CurrentCarCount = i.CurrentCarCount,
                    IsActive = i.IsActive
                })
                .ToListAsync(cancellationToken);

            // Industries are matched by layout, not by location, so every location on the same
            // layout receives the same Industries list. LocationType becomes its enum name string.
            // SubdivisionName uses ?., so a location without a subdivision gives null instead of
            // throwing.
            var dto = new OperationsLocationDetailDto
            {
                Id = location.Id,
                LayoutId = location.LayoutId,
                Name = location.Name,
                LocationType = location.LocationType.ToString(),
                Division = location.Division,
                SubdivisionId = location.SubdivisionId,
                SubdivisionName = location.SubdivisionEntity?.Name,
                MilePost = location.MilePost,
                OperatingHours = location.OperatingHours,
                TrackCount = location.TrackCount,
                TotalCarCapacity = location.TotalCarCapacity,
                CurrentCarCount = location.CurrentCarCount,
                IsInterchange = location.IsInterchange,
                InterchangeRailroad = location.InterchangeRailroad,
                HasCarShop = location.HasCarShop,
                HasEngineService = location.HasEngineService,
                HasCrewChange = location.HasCrewChange,
                Notes = location.Notes,
                Latitude = location.Latitude,
                Longitude = location.Longitude,
                Tracks = location.Tracks
                    .OrderBy(t => t.SortOrder)
                    .Select(t => new OperationsTrackDto
                    {
                        Id = t.Id,
                        LocationId = t.LocationId,
                        Name = t.Name,
                        TrackType = t.TrackType,
                        CarCapacity = t.CarCapacity,
                        LengthFeet = t.LengthFeet,
                        CurrentCarCount = t.CurrentCarCount,
                        IsMainline = t.IsMainline,
                        IsPassingTrack = t.IsPassingTrack,
                        SortOrder = t.SortOrder
                    })
                    .ToList(),
                Industries = industries
            };

            return new GetLocationDetailQueryResult
            {
                Success = true,
                Location = dto
            };
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation through the token, is logged with the
            // location id and returned as a generic failure message.
            _logger.LogError(ex, "Error querying location detail for {LocationId}", query.LocationId);
            return new GetLocationDetailQueryResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving the location details"
            };
        }
    }
}
