/*
 * Routes each ledger with status 0 that involves a layout from its origin node to the layout's
 * endpoint, and records each non-transfer route segment as a shipment leg priced by the assigned
 * carrier. Transfer arcs only add travel time. Afterwards a ledger is either handed off to a
 * bridge partner or gets a route-planned event and is marked in transit. Passenger legs are then
 * built over the same subgraph, all changes are saved together, and the counts are returned.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Economy;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

public partial class EconomicEngineService
    : IEconomicEngineService, IDemandTranslationService, IShipmentRoutingService, IDemandEngine
{
    public async Task<ShipmentRoutingResult> RouteShipmentsForLayoutAsync(
        Guid layoutId, DateTime gameDate, string eraCode, CancellationToken ct = default)
    {
        var tenantId = await _context.Layouts
            .Where(l => l.Id == layoutId).Select(l => l.OrganizationId).FirstOrDefaultAsync(ct);

        var endpoint = await ResolveEndpointAsync(layoutId, ct);
        var routeGraph = await LoadRoutingSubgraphAsync(endpoint, tenantId, ct);

        int routed = 0, newLegs = 0, priced = 0, unpriced = 0, coupled = 0;

        var ledgers = await _context.Set<ShipmentLedger>()
            .Where(s => s.Status == 0
                      && s.ParticipatingLayoutsJson.Contains(layoutId.ToString()))
            .ToListAsync(ct);

        foreach (var ledger in ledgers)
        {
            if (!LedgerInvolvesLayout(ledger, layoutId)) continue;

            var originNodeId = ledger.OriginatedAtNodeId
                ?? await NearestNodeOfIndustryAsync(ledger.OriginShipperId, ct);
            // A missing origin or endpoint skips the ledger and leaves its status unchanged, so a
            // later run can pick it up again.
            if (originNodeId is null || endpoint is null) continue;

            var routeSegments = _routeCalculator.CalculateRoute(
                originNodeId.Value, endpoint.NodeId, routeGraph);
            if (routeSegments.Count == 0) continue;

            // Stays Rail when every segment is a transfer arc; otherwise ends as the mode of the
            // last leg.
            var primaryMode = EconomyMode.Rail;
            decimal transitHours = 0;
            int seq = 1;
            foreach (var seg in routeSegments)
            {
                if (seg.IsTransferArc) { transitHours += seg.TransitHours; continue; }

                var assigned = await AssignCarrierAsync(
                    seg, ledger.OriginalCommodity, eraCode, tenantId, ledger.OriginalWeightKg, ct);
                var carrierId = assigned.carrierId;

                // Times accumulate along the route: a 3h transfer arc followed by a 5h segment
                // gives that leg ETD gameDate+3h and ETA gameDate+8h.
                DateTime etd = gameDate.AddHours((double)transitHours);
                transitHours += seg.TransitHours;
                DateTime eta = gameDate.AddHours((double)transitHours);

                _context.Set<ShipmentLeg>().Add(ShipmentLeg.Create(
                    ledger.Id, seq++, seg.FromNodeId, seg.ToNodeId, seg.Mode,
                    carrierId, etd, eta, seg.DistanceKm,
                    postedRate: assigned.rate,
                    postedRevenueMicroCents: assigned.chargeMicroCents));
                newLegs++;
                // A leg with no carrier is still created, but it counts as unpriced.
                if (carrierId is not null) priced++; else unpriced++;
                primaryMode = seg.Mode;
            }

            var bridge = await ResolveBridgePartnerAsync(tenantId, layoutId, endpoint.NodeId, ct);

            ledger.SetPrimaryMode(primaryMode);

            // Ledgers handed to a bridge partner are counted as coupled and take no route-planned
            // event here.
            if (bridge is not null)
            {
                await ApplyBridgeCustodyHandoffAsync(ledger, bridge, ct, tenantId, layoutId, endpoint.NodeId, gameDate);
                coupled++;
            }
            else
            {
                var eventSequence = await NextShipmentEventSequenceAsync(ledger.Id, ct);
                _context.Set<ShipmentEvent>().Add(ShipmentEvent.Create(
                    ledger.Id, eventSequence,
                    ShipmentEventType.RoutePlanned, tenantId, gameDate,
                    layoutId, null, endpoint.NodeId,
                    JsonSerializer.Serialize(new { nodeId = endpoint.NodeId, connectionType = endpoint.ConnectionType }),
                    null));
                ledger.MarkInTransit();
            }

            routed++;
        }

        var (passengerTrips, passengerLegs, passengerPriced, passengerUnpriced) =
            await PopulatePassengerLegsAsync(layoutId, gameDate, routeGraph, eraCode, tenantId, ct);
        // Passenger pricing counts feed the same totals, so the note below covers passenger legs
        // too.
        priced += passengerPriced;
        unpriced += passengerUnpriced;

        // Legs, events and ledger status changes are persisted in this single save.
        await _context.SaveChangesAsync(ct);

        // The note is null unless at least one freight or passenger leg found no carrier.
        var note = unpriced > 0
            ? $"{unpriced} leg(s) had no serving carrier (tenant corridor or global). "
            + "Declare a tenant CarrierCorridor or seed a global carrier for those corridors."
            : null;

        return new ShipmentRoutingResult(
            layoutId, routed, newLegs, passengerTrips, passengerLegs, priced, unpriced, coupled, note);
    }
}
