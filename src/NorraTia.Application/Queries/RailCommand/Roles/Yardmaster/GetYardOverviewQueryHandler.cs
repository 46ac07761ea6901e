/*
 * Builds the yardmaster overview for one yard of a layout from four read-only queries, each scoped
 * to the current tenant. It loads every yard, interchange and industrial location, picks the
 * requested yard or falls back to the first by name, then totals that yard's non-mainline track
 * capacity, counts cars in classification states on the layout and matches train markers, symbols
 * and names against the yard name. The remaining locations come back as picker entries alongside
 * the figures.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;
using SharedCarCardStatus = NorraTia.Domain.Enums.CarCardStatus;
using SharedOperationsLocationType = NorraTia.Domain.Enums.OperationsLocationType;

namespace NorraTia.Application.Queries.RailCommand.Roles.Yardmaster;

/// <summary>
/// Yardmaster landing tile: capacity, classification backlog and train counts for one
/// yard on the layout. Executes fresh on every request — never a cached snapshot.
/// </summary>
public class GetYardOverviewQueryHandler
    : IQueryHandler<GetYardOverviewQuery, Result<YardOverviewDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetYardOverviewQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<YardOverviewDto>> HandleAsync(
        GetYardOverviewQuery query,
        CancellationToken cancellationToken = default)
    {
        // An empty tenant id means there is no tenant context, so the handler fails before running
        // any query.
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
            return Result<YardOverviewDto>.Failure("No tenant context");

        // Every yard-like location on the layout in one read; the picker needs all of them.
        var locations = await _context.OperationsLocations
            .AsNoTracking()
            .Where(l => l.LayoutId == query.LayoutId
                        && l.OrganizationId == organizationId
                        && l.DeletedAt == null
                        && (l.LocationType == SharedOperationsLocationType.Yard
                            || l.LocationType == SharedOperationsLocationType.Interchange
                            || l.LocationType == SharedOperationsLocationType.Industrial))
            .OrderBy(l => l.Name)
            .Select(l => new { l.Id, l.Name, l.LocationType, l.TrackCount })
            .ToListAsync(cancellationToken);

        // With no yard-like location there is nothing to select, so the request fails instead of
        // returning empty figures.
        if (locations.Count == 0)
            return Result<YardOverviewDto>.Failure("No yard on this layout");

        // If YardLocationId is missing, or names no location in this list, the handler falls back
        // to the first entry, which is the first by name because of the OrderBy above.
        var requested = query.YardLocationId ?? locations[0].Id;
        var yard = locations.FirstOrDefault(y => y.Id == requested) ?? locations[0];

        // Track rows of the selected yard; mainline tracks are left out of the capacity figures.
        var tracks = await _context.OperationsTracks
            .AsNoTracking()
            .Where(t => t.LocationId == yard.Id && t.DeletedAt == null)
            .Select(t => new { t.CarCapacity, t.CurrentCarCount, t.IsMainline })
            .ToListAsync(cancellationToken);

        var sidings = tracks.Where(t => !t.IsMainline).ToList();
        var totalCapacity = sidings.Sum(t => t.CarCapacity);
        var totalOccupancy = sidings.Sum(t => t.CurrentCarCount);
        // Tracks with zero capacity are skipped so nothing is divided by zero. A track of 20
        // holding 18 gives 0.9 and counts as near capacity.
        var nearCapacity = sidings.Count(t =>
            t.CarCapacity > 0 && (decimal)t.CurrentCarCount / t.CarCapacity >= 0.9m);

        // This count covers every preclassified or classified car on the layout, not only cars at
        // the selected yard.
        var carsToClassify = await _context.CarCards
            .AsNoTracking()
            .CountAsync(c => c.OrganizationId == organizationId
                             && c.LayoutId == query.LayoutId
                             && c.DeletedAt == null
                             && (c.Status == SharedCarCardStatus.PreClassified
                                 || c.Status == SharedCarCardStatus.Classified), cancellationToken);

        // Inbound trains name the yard in their next marker; outbound trains in their symbol or name.
        var trainIdentities = await _context.Trains
            .AsNoTracking()
            .Where(t => t.OrganizationId == organizationId && t.LayoutId == query.LayoutId
                        && t.DeletedAt == null)
            .Select(t => new { t.NextMarker, t.Name, t.Symbol })
            .ToListAsync(cancellationToken);

        // Matching is a case-insensitive substring test, so one train can count as both inbound
        // and outbound, and a yard name that appears inside another text also matches.
        var inbound = trainIdentities.Count(t =>
            !string.IsNullOrWhiteSpace(t.NextMarker)
            && t.NextMarker.Contains(yard.Name, StringComparison.OrdinalIgnoreCase));
        // A null symbol becomes empty and a null name interpolates as empty text, so the joined
        // string is never null.
        var outboundTrains = trainIdentities.Count(t =>
            $"{t.Symbol ?? string.Empty} {t.Name}".Contains(yard.Name, StringComparison.OrdinalIgnoreCase));

        // Utilization is rounded to one decimal, so 45 cars on 60 capacity gives 75.0. TrackCount
        // and both totals cover sidings only, and OtherYards lists every fetched location except
        // the selected one.
        return Result<YardOverviewDto>.Success(new YardOverviewDto
        {
            LayoutId = query.LayoutId,
            YardLocationId = yard.Id,
            YardName = yard.Name,
            YardType = yard.LocationType.ToString(),
            TrackCount = sidings.Count,
            TotalCarCapacity = totalCapacity,
            CurrentCarCount = totalOccupancy,
            UtilizationPercent = totalCapacity > 0
                ? Math.Round((decimal)totalOccupancy / totalCapacity * 100m, 1)
                : 0m,
            TracksNearCapacity = nearCapacity,
            CarsToClassify = carsToClassify,
            InboundTrainCount = inbound,
            OutboundTrainCount = outboundTrains,
            OtherYards = locations
                .Where(y => y.Id != yard.Id)
                .Select(y => new YardLocationRefDto(
                    y.Id, y.Name, y.LocationType.ToString(), y.TrackCount))
                .ToList()
        });
    }
}
