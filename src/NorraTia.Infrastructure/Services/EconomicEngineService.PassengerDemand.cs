using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;


namespace NorraTia.Infrastructure.Services;

/// <summary>
/// The rail economy engine: materializes passenger trips from the authored world data.
/// </summary>
public partial class EconomicEngineService : IEconomicEngineService, IDemandTranslationService, IShipmentRoutingService, IDemandEngine
{
    /// <summary>
    /// Each layout gets a physical ceiling (via
    /// <see cref="ComputeLayoutMonthlyThroughputAsync"/>); passenger demand is
    /// distributed across that layout's anchored population centers (rider
    /// pool shares per anchored row) and SATURATES at that physical ceiling —
    /// overflow has no physical train to carry it, so the excess is lost.
    /// </summary>
    public async Task<PassengerMaterializationResult> MaterializePassengerDemandAsync(
        Guid layoutId, DateTime gameDate, string eraCode, CancellationToken ct = default)
    {
        // The ceiling is monthly cars; dividing by 30 gives a per-day figure and times 50 treats
        // each car as 50 riders, e.g. 600 cars/month becomes 1,000 riders/day.
        var ceiling = await ComputeLayoutMonthlyThroughputAsync(layoutId, ct);
        var dailyCeilingCars = ceiling.MonthlyCeilingCars / 30m * 50m;

        // Only anchors on connections this layout actually owns are this layout's demand.
        var anchoredRows = await _context.Set<LayoutStationAnchor>()
            .Join(_context.Set<LayoutNetworkConnection>(),
                a => a.LayoutNetworkConnectionId,
                nc => nc.Id,
                (a, nc) => new { Anchor = a, OrganizationId = nc.OrganizationId, LayoutId = nc.LayoutId })
            .Where(x => x.LayoutId == layoutId)
            .Select(x => new { x.Anchor, x.OrganizationId })
            .ToListAsync(ct);

        var centers = await _context.Set<PopulationCenter>().ToListAsync(ct);
        var centerById = centers.ToDictionary(c => c.Id);

        var drafts = new List<PassengerDraft>();
        decimal rawRiders = 0m;
        foreach (var row in anchoredRows)
        {
            // Anchors whose era window excludes the requested era contribute no riders.
            if (!EraInWindow(eraCode, row.Anchor.EffectiveFromEra, row.Anchor.EffectiveToEra)) continue;
            if (!centerById.TryGetValue(row.Anchor.AnchoredPopulationCenterId, out var center)) continue;

            // A center with no positive population for this era produces no trip.
            long pop = ParseEraPopulation(center.PopulationByEraJson, eraCode);
            if (pop <= 0) continue;
            // Destination is the closest center other than the origin; with no other center there
            // is nothing to ride to, so the anchor is skipped.
            var destination = NearestOtherCenter(center, centers);
            if (destination is null) continue;
            var distanceKm = HaversineKm(center.Latitude, center.Longitude, destination.Latitude, destination.Longitude);
            var service = distanceKm < CommuterDistanceKm
                ? PassengerServiceType.Commuter
                : PassengerServiceType.Intercity;
            // RidershipShare is a pool fraction, so distribution falls out naturally.
            var riders = pop * 0.0005m * row.Anchor.RidershipShare;
            if (riders <= 0m) continue;

            drafts.Add(new PassengerDraft(center.Id, destination.Id, riders, service));
            rawRiders += riders;
        }

        // A zero ceiling never saturates, so an unmeasured layout keeps its raw ridership instead
        // of being scaled to nothing.
        bool saturated = rawRiders > dailyCeilingCars && dailyCeilingCars > 0m;
        // Scaling every draft by the same factor keeps each anchor's proportion while the total
        // lands on the ceiling.
        var scale = saturated ? dailyCeilingCars / rawRiders : 1m;

        int tripCount = 0;
        int riderSum = 0;
        foreach (var d in drafts)
        {
            // Rounding can drop small drafts to zero and skip them, so riderSum may differ
            // slightly from the ceiling.
            var scaledRiders = (int)Math.Round(d.Riders * scale);
            if (scaledRiders <= 0) continue;
            var trip = PassengerTrip.Create(d.OriginCenterId, d.DestinationCenterId, scaledRiders, d.ServiceType, gameDate);
            trip.SetPlayerInvolvement(PlayerInvolvement.PlayerRun, null);
            _context.Set<PassengerTrip>().Add(trip);
            tripCount++;
            riderSum += scaledRiders;
        }
        // All trips are saved in one call after the loop.
        await _context.SaveChangesAsync(ct);

        var note = saturated
            ? $"Translated ridership exceeded the layout's capacity-derived ceiling (~{(int)dailyCeilingCars} riders/day); capped. Operate more sessions or trim ridership shares."
            : null;

        return new PassengerMaterializationResult(layoutId, tripCount, riderSum, saturated, note);
    }
}
