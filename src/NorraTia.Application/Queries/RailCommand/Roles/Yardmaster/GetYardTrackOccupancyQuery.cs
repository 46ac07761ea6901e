/*
 * Lists the tracks of one yard location and how full each is with cars, scoped to the current
 * tenant. The handler first reads the tenant id and then confirms that the location belongs to
 * that organization and is not soft-deleted. If either check fails, it returns an empty successful
 * list, not an error. It then loads the location's live tracks in sort order and turns each one
 * into a row with free spots, a utilization percentage and a tone label.
 */
namespace NorraTia.Application.Queries.RailCommand.Roles.Yardmaster;


using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

public record GetYardTrackOccupancyQuery : IQuery<Result<IReadOnlyList<YardTrackOccupancyDto>>>
{
    public Guid YardLocationId { get; init; }
}

public class GetYardTrackOccupancyQueryHandler
    : IQueryHandler<GetYardTrackOccupancyQuery, Result<IReadOnlyList<YardTrackOccupancyDto>>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetYardTrackOccupancyQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<IReadOnlyList<YardTrackOccupancyDto>>> HandleAsync(
        GetYardTrackOccupancyQuery query,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();
        // An empty tenant id gives an empty success, so callers see the same result as for a yard
        // with no tracks.
        if (organizationId == Guid.Empty)
            return Result<IReadOnlyList<YardTrackOccupancyDto>>.Success(Array.Empty<YardTrackOccupancyDto>());

        var locationExists = await _context.OperationsLocations
            .AsNoTracking()
            .AnyAsync(l => l.Id == query.YardLocationId
                && l.OrganizationId == organizationId
                && l.DeletedAt == null,
                cancellationToken);

        if (!locationExists)
            return Result<IReadOnlyList<YardTrackOccupancyDto>>.Success(Array.Empty<YardTrackOccupancyDto>());

        // Tracks are filtered only by location id; the organization check was already done through
        // the location query above.
        var tracks = await _context.OperationsTracks
            .AsNoTracking()
            .Where(t => t.LocationId == query.YardLocationId && t.DeletedAt == null)
            .OrderBy(t => t.SortOrder)
            .Select(t => new
            {
                t.Id,
                t.Name,
                t.TrackType,
                t.CarCapacity,
                t.CurrentCarCount,
                t.IsMainline,
                t.SortOrder
            })
            .ToListAsync(cancellationToken);

        var rows = tracks.Select(t =>
        {
            // Clamped at zero, so an overfilled track (12 cars on capacity 10) shows 0 free spots
            // instead of -2.
            var available = Math.Max(0, t.CarCapacity - t.CurrentCarCount);
            // Zero capacity gives 0% instead of dividing by zero; 7 cars on capacity 8 gives 87.5.
            var utilization = t.CarCapacity > 0
                ? Math.Round((decimal)t.CurrentCarCount / t.CarCapacity * 100m, 1)
                : 0m;

            // The thresholds use the rounded value: 87.5 is "filling", 90.0 or more is "full" and
            // anything under 60 is "open".
            var tone = utilization >= 90 ? "full"
                : utilization >= 60 ? "filling"
                : "open";

            return new YardTrackOccupancyDto
            {
                TrackId = t.Id,
                TrackName = t.Name,
                TrackType = string.IsNullOrWhiteSpace(t.TrackType) ? "Track" : t.TrackType!,
                Capacity = t.CarCapacity,
                CurrentCars = t.CurrentCarCount,
                AvailableSpots = available,
                UtilizationPercent = utilization,
                OccupancyTone = tone,
                IsMainline = t.IsMainline,
                SortOrder = t.SortOrder
            };
        }).ToList();

        return Result<IReadOnlyList<YardTrackOccupancyDto>>.Success(rows);
    }
}
