/*
 * Builds the Yardmaster's detail view of one track and the cars counted as present on it, scoped
 * to the current tenant. It first loads the track, joining it to its location so the tenant and
 * soft-delete checks apply to both. It then takes the track's name and finds the cars whose
 * current location description equals that name, within the requested layout. Each car is shaped
 * into an inventory row, and the track's capacity figures are derived. Failures are returned as
 * Result values for a missing tenant or an unknown track.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand.Roles;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand.Roles.Yardmaster;

/// <summary>
/// Returns track detail with physically-present cars for the Yardmaster screen.
///
/// Operational definition of "present": CarCard.CurrentLocationDescription equals the track name.
/// </summary>
public class GetYardTrackDetailQueryHandler : IQueryHandler<GetYardTrackDetailQuery, Result<YardTrackDetailDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetYardTrackDetailQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<YardTrackDetailDto>> HandleAsync(GetYardTrackDetailQuery query, CancellationToken cancellationToken = default)
    {
        // An empty tenant id stops the handler before any database work, so no unscoped query ever
        // runs.
        var organizationId = _tenantService.GetCurrentTenantId();
        if (organizationId == Guid.Empty)
        {
            return Result<YardTrackDetailDto>.Failure("No tenant context");
        }

        // The track has no organization filter of its own here, so tenant scoping comes from the
        // joined location. A deleted track, a deleted location or another tenant's track all give
        // the same "Track not found".
        var track = await _context.OperationsTracks
            .AsNoTracking()
            .Join(
                _context.OperationsLocations.AsNoTracking(),
                t => t.LocationId,
                l => l.Id,
                (t, l) => new { t, l })
            .Where(x =>
                x.t.Id == query.TrackId &&
                x.t.DeletedAt == null &&
                x.l.OrganizationId == organizationId &&
                x.l.DeletedAt == null)
            .Select(x => new
            {
                x.t.Id,
                x.t.Name,
                x.t.TrackType,
                x.t.CarCapacity,
                x.t.CurrentCarCount,
                x.t.LengthFeet,
                x.t.AcceptedCarTypes
            })
            .FirstOrDefaultAsync(cancellationToken);

        if (track is null)
        {
            return Result<YardTrackDetailDto>.Failure("Track not found");
        }

        // Presence is matched on the track name string, not the track id, so renaming a track
        // detaches cars until their location text changes.
        var cars = await _context.CarCards.AsNoTracking()
            .Where(c => c.OrganizationId == organizationId
                && c.LayoutId == query.LayoutId
                && c.DeletedAt == null
                && (int)c.Status != 99
                && c.CurrentLocationDescription == track.Name)
            .OrderBy(c => c.ReportingMarks)
            .Select(c => new
            {
                c.Id,
                c.ReportingMarks,
                c.RoadNumber,
                c.AarCarType,
                c.Status,
                c.IsForeign,
                // Commodity is on the Waybill table. If we have a current waybill, surface it.
                // If not, leave null — UI shows the placeholder.
                Commodity = c.CurrentWaybill != null ? c.CurrentWaybill.Commodity : null,
                IsHazmat = c.CurrentWaybill != null && c.CurrentWaybill.IsHazmat,
                HasWaybill = c.CurrentWaybill != null
            })
            .ToListAsync(cancellationToken);

        var carItems = cars.Select(c =>
        {
            // A waybill with a blank commodity still counts as Empty. Only a waybill carrying a
            // non-blank commodity marks the car Loaded.
            var isLoaded = c.HasWaybill && !string.IsNullOrWhiteSpace(c.Commodity);
            return new YardCarInventoryItemDto
            {
                CardId = c.Id,
                ReportingMarks = string.IsNullOrWhiteSpace(c.RoadNumber)
                    ? c.ReportingMarks
                    : $"{c.ReportingMarks} {c.RoadNumber}",
                CarType = string.IsNullOrWhiteSpace(c.AarCarType) ? "—" : c.AarCarType,
                TrackName = track.Name,
                LoadState = isLoaded ? "Loaded" : "Empty",
                Commodity = isLoaded ? c.Commodity! : "Empty",
                Destination = isLoaded ? $"Bill: {c.Commodity}" : "Awaiting bill",
                Status = c.Status.ToString(),
                IsBadOrder = c.Status == NorraTia.Domain.Enums.CarCardStatus.BadOrder,
                IsHazmat = c.IsHazmat,
                IsForeign = c.IsForeign
            };
        }).ToList();

        // CurrentCars comes from the stored count, not from the cars list, so the two can differ.
        // For example, capacity 8 and count 3 give 5 spots and 37.5%. Capacity 10 and count 12
        // give 0 spots and 120.0%.
        var availableSpots = Math.Max(0, track.CarCapacity - track.CurrentCarCount);
        // A capacity of zero yields 0% instead of dividing by zero.
        var utilization = track.CarCapacity > 0
            ? Math.Round((decimal)track.CurrentCarCount / track.CarCapacity * 100m, 1)
            : 0m;

        var dto = new YardTrackDetailDto
        {
            TrackId = track.Id,
            TrackName = track.Name,
            TrackType = string.IsNullOrWhiteSpace(track.TrackType) ? "Track" : track.TrackType!,
            Capacity = track.CarCapacity,
            CurrentCars = track.CurrentCarCount,
            AvailableSpots = availableSpots,
            UtilizationPercent = utilization,
            LengthFeet = track.LengthFeet,
            AcceptedCarTypes = ParseCarTypes(track.AcceptedCarTypes),
            Cars = carItems
        };

        return Result<YardTrackDetailDto>.Success(dto);
    }

    /// <summary>
    /// Expects a JSON array of strings. Null, blank, malformed or non-array input, or the literal
    /// null, all yield an empty list. Blank entries are dropped.
    /// </summary>
    private static IReadOnlyList<string> ParseCarTypes(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<List<string>>(json);
            return parsed?.Where(s => !string.IsNullOrWhiteSpace(s)).ToList() ?? new List<string>();
        }
        catch (JsonException)
        {
            return Array.Empty<string>();
        }
    }
}
