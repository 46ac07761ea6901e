/*
 * Creates passenger legs for today's player-involved trips that start at population centers
 * anchored to this layout's stations. Each trip is routed between the nearest station nodes of its
 * origin and destination centers over the given subgraph. Each non-transfer segment becomes a
 * numbered leg with a carrier from AssignCarrierAsync. Legs are only added to the context, not
 * saved here. The result counts trips handled, legs created, legs with a carrier and legs without
 * one.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Economy;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Interfaces;
using System.Data;

namespace NorraTia.Infrastructure.Services;

public partial class EconomicEngineService : IEconomicEngineService, IDemandTranslationService, IShipmentRoutingService, IDemandEngine
{
    private async Task<(int trips, int legs, int routed, int unrouted)> PopulatePassengerLegsAsync(Guid layoutId, DateTime gameDate, EconomyRoutingGraphDto subgraph, string eraCode, Guid orgId, CancellationToken ct)
    {
        // Joins station anchors to this layout's network connections to get the distinct
        // population center ids they anchor.
        var anchoredCenterIds = await _context.Set<LayoutStationAnchor>()
            .Join(_context.Set<LayoutNetworkConnection>(), a => a.LayoutNetworkConnectionId, nc => nc.Id, (a, nc) => new { a, nc })
            .Where(x => x.nc.LayoutId == layoutId)
            .Select(x => x.a.AnchoredPopulationCenterId)
            .Distinct()
            .ToListAsync(ct);

        if (anchoredCenterIds.Count == 0) return (0, 0, 0, 0);

        // The date test is exact DateTime equality, so a trip whose CreatedSimDate carries a
        // different time of day is excluded.
        var trips = await _context.Set<PassengerTrip>()
            .Where(t => t.PlayerInvolvement != (int)PlayerInvolvement.None && t.CreatedSimDate == gameDate && anchoredCenterIds.Contains(t.OriginPopulationCenterId))
            .ToListAsync(ct);

        if (trips.Count == 0) return (0, 0, 0, 0);

        var centerIds = trips.SelectMany(t => new[] { t.OriginPopulationCenterId, t.DestinationPopulationCenterId }).Distinct().ToList();

        var centers = await _context.Set<PopulationCenter>()
            .Where(p => centerIds.Contains(p.Id))
            .Select(p => new { p.Id, p.NearestStationNodeId })
            .ToDictionaryAsync(x => x.Id, x => x.NearestStationNodeId, ct);

        int tripsCreated = 0, legsCreated = 0, routedLegs = 0, unrouted = 0;

        foreach (var trip in trips)
        {
            // A trip is skipped if either center is missing or has no nearest station node;
            // skipped trips add nothing to any count.
            if (!centers.TryGetValue(trip.OriginPopulationCenterId, out var originNode) ||
                originNode == null ||
                !centers.TryGetValue(trip.DestinationPopulationCenterId, out var destNode) ||
                destNode == null)
            {
                continue;
            }

            var segments = _routeCalculator.CalculateRoute(originNode.Value, destNode.Value, subgraph);

            // Transfer arcs are dropped, so a route A→B (transfer), B→C (rail) yields one leg B→C.
            // An empty route falls back to one direct rail segment with zero values.
            var railSegs = segments.Count > 0
                ? segments.Where(s => !s.IsTransferArc).ToList()
                : new List<RouteSegment> { new RouteSegment(originNode.Value, destNode.Value, EconomyMode.Rail, 0, 0, false) };

            // A route made only of transfer arcs gets the same direct fallback, so every routed
            // trip gets at least one leg.
            if (railSegs.Count == 0) railSegs.Add(new RouteSegment(originNode.Value, destNode.Value, EconomyMode.Rail, 0, 0, false));

            // Leg numbering restarts at 1 for each trip.
            int legIndex = 1;
            foreach (var seg in railSegs)
            {
                var (carrierId, rate, _) = await AssignCarrierAsync(seg, null, eraCode, orgId, 0m, ct);

                var leg = PassengerLeg.Create(
                    trip.Id,
                    legIndex++,
                    seg.FromNodeId,
                    seg.ToNodeId,
                    seg.Mode,
                    carrierId,
                    trip.RidershipCount,
                    rate,
                    null);

                _context.Set<PassengerLeg>().Add(leg);
                legsCreated++;

                // A null carrier counts as unrouted, so routed plus unrouted always equals legs
                // created.
                if (carrierId != null)
                {
                    routedLegs++;
                }
                else
                {
                    unrouted++;
                }
            }

            tripsCreated++;
        }

        return (tripsCreated, legsCreated, routedLegs, unrouted);
    }
}
