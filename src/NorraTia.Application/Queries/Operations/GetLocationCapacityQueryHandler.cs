/*
 * Answers a capacity request for one operations location. It loads the location, limited to the
 * current organization and excluding soft-deleted rows, together with its non-deleted tracks. It
 * then copies the location totals and each track's capacity and current car count into a
 * LocationCapacityDto. Every outcome comes back as a result object with Success and ErrorMessage
 * rather than as an exception, including a missing organization context, an unknown location and
 * any thrown exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Query for getting capacity usage for a location and its tracks
/// </summary>
public class GetLocationCapacityQueryHandler : IQueryHandler<GetLocationCapacityQuery, GetLocationCapacityQueryResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetLocationCapacityQueryHandler> _logger;

    public GetLocationCapacityQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetLocationCapacityQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetLocationCapacityQueryResult> HandleAsync(
        GetLocationCapacityQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Checked before any database work; the value is reused below to filter by
            // OrganizationId.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new GetLocationCapacityQueryResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The filtered Include loads only tracks whose DeletedAt is null, so deleted tracks
            // never appear in TrackCapacities. The OrganizationId condition makes a location of
            // another organization indistinguishable from a missing one.
            var location = await _context.OperationsLocations
                .Include(l => l.Tracks.Where(t => t.DeletedAt == null))
                .FirstOrDefaultAsync(
                    l => l.Id == query.LocationId && l.OrganizationId == tenantId.Value && l.DeletedAt == null,
                    cancellationToken);

            if (location == null)
            {
                return new GetLocationCapacityQueryResult
                {
                    Success = false,
                    ErrorMessage = "Location not found"
                };
            }

            // TotalCapacity and CurrentCars are read from the location's own fields rather than
            // summed from the listed tracks. Tracks are ordered by SortOrder in memory after
            // loading.
            var capacity = new LocationCapacityDto
            {
                LocationId = location.Id,
                LocationName = location.Name,
                TotalCapacity = location.TotalCarCapacity,
                CurrentCars = location.CurrentCarCount,
                TrackCapacities = location.Tracks
                    .OrderBy(t => t.SortOrder)
                    .Select(t => new TrackCapacityDto
                    {
                        TrackId = t.Id,
                        TrackName = t.Name,
                        TrackType = t.TrackType,
                        Capacity = t.CarCapacity,
                        CurrentCars = t.CurrentCarCount
                    })
                    .ToList()
            };

            return new GetLocationCapacityQueryResult
            {
                Success = true,
                Capacity = capacity
            };
        }
        catch (Exception ex)
        {
            // Any exception is logged with the location id and replaced by a generic message, so
            // callers never see exception text. This includes an OperationCanceledException raised
            // through the token.
            _logger.LogError(ex, "Error querying capacity for location {LocationId}", query.LocationId);
            return new GetLocationCapacityQueryResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving capacity information"
            };
        }
    }
}
