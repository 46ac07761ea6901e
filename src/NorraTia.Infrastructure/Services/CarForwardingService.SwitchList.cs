/*
 * Builds and stores a switch list for one train in an operations session. It checks the IDs, then
 * loads the train, its route stops, the layout's industries, locations and available cars, the
 * derived graph snapshot, spur schedules and load names. It walks the stops in sequence order and
 * decides for each car standing there whether to drop it at this stop, pick it up for a later
 * stop, or skip it. Every skip reason goes into diagnostics. Accepted moves go through EmitMove
 * into the switch list, the event list and the manifest. The switch list is saved through the
 * context before the events are appended to the event store, and any exception becomes a failed
 * result that keeps the diagnostics.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Operations;
using NorraTia.Application.Services.Operations;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services;

public partial class CarForwardingService : ICarForwardingService
{
    public async Task<BuildSwitchListResult> BuildSwitchListAsync(
        Guid trainId, Guid layoutId, Guid opsSessionId, CancellationToken cancellationToken = default)
    {
        // Created before the try block so the catch branch can return whatever diagnostics were
        // gathered before a failure.
        var diagnostics = new List<string>();

        // The empty-ID guards return error results before any database access; none of them
        // throws.
        if (trainId == Guid.Empty)
            return BuildSwitchListResult.Error("TrainId is required");
        if (layoutId == Guid.Empty)
            return BuildSwitchListResult.Error("LayoutId is required");
        if (opsSessionId == Guid.Empty)
            return BuildSwitchListResult.Error("OpsSessionId is required");

        try
        {
            // 1. Train + route.
            var train = await _context.Trains
                .FirstOrDefaultAsync(t => t.Id == trainId && t.LayoutId == layoutId && t.DeletedAt == null, cancellationToken);
            // The query also matches on layout and excludes soft-deleted trains, so a train from
            // another layout gives the same "Train not found" result.
            if (train == null)
                return BuildSwitchListResult.Error("Train not found");
            if (train.OperationsRouteId == null)
                return BuildSwitchListResult.Error(
                    "Train has no forwarding route (OperationsRouteId) assigned");

            var organizationId = train.OrganizationId;

            // Runs before the route is loaded and gets the shared diagnostics list, so it runs
            // even when the route lookup below then fails.
            await CheckCabooseAtEndAsync(layoutId, organizationId, train, diagnostics, cancellationToken);

            var route = await _context.OperationsRoutes
                .Include(r => r.Locations)
                .FirstOrDefaultAsync(r => r.Id == train.OperationsRouteId.Value && r.LayoutId == layoutId && r.DeletedAt == null, cancellationToken);
            if (route == null)
                return BuildSwitchListResult.Error("Forwarding route not found");

            // Soft-deleted stops are dropped and the rest are sorted by Sequence. A location can
            // appear more than once on a route, so routeIndex maps each location to all of its
            // sequences; a location at stops 1 and 4 maps to {1, 4}.
            var ordered = route.Locations.Where(l => l.DeletedAt == null).OrderBy(l => l.Sequence).ToList();
            var routeIndex = ordered
                .GroupBy(s => s.OperationsLocationId)
                .ToDictionary(g => g.Key, g => g.Select(s => s.Sequence).ToHashSet());

            // 2. Industries + locations.
            var industries = await _context.LayoutIndustries
                .Where(i => i.LayoutId == layoutId && i.OrganizationId == organizationId && i.DeletedAt == null)
                .ToListAsync(cancellationToken);
            var locations = await _context.OperationsLocations
                .Where(l => l.LayoutId == layoutId && l.OrganizationId == organizationId && l.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // 3. Available cars that stand at a location, with their waybills.
            var cars = await _context.CarCards
                .Include(c => c.CurrentWaybill)!.ThenInclude(w => w!.Steps)
                .Where(c => c.LayoutId == layoutId
                            && c.OrganizationId == organizationId
                            && c.Status == Domain.Enums.CarCardStatus.Available
                            && c.CurrentLocationId != null
                            && c.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // The snapshot may be null. In that case cellToNode is null, the node and edge lists
            // are empty, and one diagnostic is added for the whole build.
            var snapshot = await _derivedGraphProvider.GetSnapshotAsync(layoutId, cancellationToken);
            var cellToNode = snapshot?.CellToNode;
            var liveNodes = snapshot?.LiveNodes
                .Select(n => new PathfindingNode(n.Id, n.NodeType.ToString(), n.GridX, n.GridY, n.PortsJson))
                .ToList()
                ?? new List<PathfindingNode>();
            var liveEdges = snapshot?.LiveEdges
                .Select(e => new PathfindingEdge(e.Id, e.SourceNodeId, e.TargetNodeId, e.SourcePortName, e.TargetPortName))
                .ToList()
                ?? new List<PathfindingEdge>();
            if (snapshot == null)
                diagnostics.Add("No derived graph available for the layout; reachability could not be confirmed for any car. Derive the layout graph first.");

            var spurSchedules = await _context.SpurSchedules
                .Include(s => s.Items)
                .Where(s => s.LayoutId == layoutId
                            && s.OrganizationId == organizationId
                            && s.DeletedAt == null)
                .ToListAsync(cancellationToken);
            var scheduleById = spurSchedules.ToDictionary(s => s.Id, s => s);
            var loadDefinitions = await _context.CarLoadDefinitions
                .Where(l => l.LayoutId == layoutId
                            && l.OrganizationId == organizationId
                            && l.DeletedAt == null)
                .Select(l => new { l.Id, l.Name })
                .ToListAsync(cancellationToken);
            var loadDefinitionNames = loadDefinitions.ToDictionary(l => l.Id, l => l.Name);

            // Maps graph node ID to its ConfigJson for the acceptance checks and demand
            // derivation. It stays empty when there is no snapshot.
            var nodeConfigById = new Dictionary<Guid, string>();
            if (snapshot != null)
            {
                foreach (var node in snapshot.LiveNodes)
                    nodeConfigById[node.Id] = node.ConfigJson;
            }

            var trainView = await GetTrainViewAsync(trainId, organizationId, layoutId, cancellationToken);

            // 4. The switch list.
            var switchList = SwitchList.Create(
                organizationId,
                opsSessionId,
                string.IsNullOrWhiteSpace(train.Name) ? "Build" : train.Name,
                train.Symbol,
                train.TrainType);
            switchList.SetLayoutId(layoutId);
            switchList.SetTrainId(trainId);

            // These collections are shared across all stops. alreadyMoved keeps a car that was
            // handled at an earlier stop from being picked again at a later one. demandClaims and
            // committedLengthMm are handed to helpers and accumulate over the whole build.
            var events = new List<OperationsEvent>();
            var manifestCars = new List<ManifestCarDto>();
            var alreadyMoved = new HashSet<Guid>();
            var demandClaims = new Dictionary<Guid, int>();
            var committedLengthMm = new Dictionary<Guid, decimal>();

            foreach (var stop in ordered)
            {
                // The pickup budget counters reset at each stop and count only pickups, never
                // drops.
                var stopPickupCount = 0;
                var stopPickupLengthMm = 0m;

                var stopSourceCellId = StopSourceCellId(stop, locations);
                var stopNodeId = ResolveSnapshotNodeId(stopSourceCellId, cellToNode);

                // A car qualifies if it stands at the stop's location, or if its location resolves
                // to the same snapshot node as the stop; the second match is tried only when the
                // stop resolved to a node. Sorting by ReportingMarks fixes the order in which cars
                // use up the stop budgets.
                var candidates = cars
                    .Where(c => !alreadyMoved.Contains(c.Id)
                                && (c.CurrentLocationId == stop.OperationsLocationId
                                    || (stopNodeId != null
                                        && locations.FirstOrDefault(l => l.Id == c.CurrentLocationId) is { } carLocation
                                        && ResolveSnapshotNodeId(carLocation.SourceCellId, cellToNode) == stopNodeId)))
                    .OrderBy(c => c.ReportingMarks)
                    .ToList();

                foreach (var car in candidates)
                {
                    // A waybill destination industry takes precedence; only cars without one fall
                    // through to demand derivation.
                    var destinationIndustryId = ResolveCarDestinationIndustryId(car);
                    OperationsLocation? destination;
                    if (destinationIndustryId.HasValue)
                    {
                        destination = IndustryLocationResolver
                            .ResolveLocation(destinationIndustryId.Value, industries, locations);
                        if (destination == null)
                        {
                            diagnostics.Add(
                                "Car " + car.ReportingMarks + ": destination industry has no bound operations location (unbound node); skipped.");
                            continue;
                        }
                        // For waybill cars the no-move check compares against the car's own
                        // current location, which may differ from the stop location when the car
                        // matched by graph node.
                        if (destination.Id == car.CurrentLocationId)
                        {
                            diagnostics.Add(
                                $"Car {car.ReportingMarks}: waybill destination '{destination.Name}' is the car's current location; no move.");
                            continue;
                        }
                    }
                    else
                    {
                        // Returns null when no destination is derived, and the car is skipped
                        // without a diagnostic at this level.
                        destination = await DeriveDemandDestinationAsync(
                            car, stop, ordered, locations, nodeConfigById, cellToNode,
                            scheduleById, loadDefinitionNames, trainView, demandClaims,
                            organizationId, layoutId, diagnostics, cancellationToken);
                        if (destination == null)
                            continue;
                        // For demand-derived destinations the no-move check compares against the
                        // stop's location rather than the car's.
                        if (destination.Id == stop.OperationsLocationId)
                        {
                            diagnostics.Add(
                                $"Car {car.ReportingMarks}: demand-derived destination '{destination.Name}' is the car's current location; no move.");
                            continue;
                        }
                    }

                    // A destination with no sequence on this route is skipped, whatever its
                    // source.
                    if (!routeIndex.TryGetValue(destination.Id, out var destinationSequences) || destinationSequences.Count == 0)
                    {
                        diagnostics.Add(
                            $"Car {car.ReportingMarks}: destination '{destination.Name}' is not on this route; skipped.");
                        continue;
                    }

                    var destinationNodeId = ResolveSnapshotNodeId(destination.SourceCellId, cellToNode);
                    var destinationGraphNodeId = destination.GraphNodeId;
                    // dropsHere is tested before destinedAhead. If the destination appears both at
                    // this stop and later, the car is dropped here.
                    var dropsHere = destinationSequences.Contains(stop.Sequence);
                    var destinedAhead = destinationSequences.Any(seq => seq > stop.Sequence);

                    if (dropsHere)
                    {
                        if (!stop.AllowDrop)
                        {
                            diagnostics.Add(
                                $"Car {car.ReportingMarks}: destined to '{destination.Name}' (this stop) but the stop does not allow drops; skipped.");
                            continue;
                        }
                        // Reachability is checked before acceptance and the check short-circuits,
                        // so a car that cannot be reached never reaches the acceptance check.
                        if (!ConfirmReachable(stopNodeId, destinationNodeId, liveNodes, liveEdges, car, diagnostics)
                            || !PassesAcceptance(car, destination, destinationNodeId, nodeConfigById, committedLengthMm, diagnostics))
                            continue;

                        // A drop is emitted with this stop's own sequence and the flag set to
                        // true.
                        EmitMove(
                            switchList, events, car, stop, destination, destinationGraphNodeId, destinationIndustryId,
                            stop.Sequence, true, trainId, layoutId, organizationId, manifestCars);
                        alreadyMoved.Add(car.Id);
                    }
                    else if (destinedAhead)
                    {
                        if (!stop.AllowPickup)
                        {
                            diagnostics.Add(
                                $"Car {car.ReportingMarks}: destined ahead to '{destination.Name}' but the stop does not allow pickups; skipped.");
                            continue;
                        }

                        // The car's length is converted to millimetres before the budget checks,
                        // so both the limit and the running total are in millimetres.
                        var carLengthMm = LengthFeetToMm(car.LengthFeet);
                        // A null MaxCars means no limit. With MaxCars 3 and three pickups already
                        // made, 3 + 1 > 3, so the car is skipped.
                        if (stop.MaxCars is int maxCars && stopPickupCount + 1 > maxCars)
                        {
                            diagnostics.Add(
                                $"Car {car.ReportingMarks}: skipped at '{LocationName(stop, locations)}' — stop MAX-CARS budget ({maxCars}) reached.");
                            continue;
                        }
                        // With MaxLengthMm 20000, 15000 already picked and a 6000 mm car, 21000 >
                        // 20000, so the car is skipped. A skipped car uses no budget, so a shorter
                        // car later in the order can still fit.
                        if (stop.MaxLengthMm is int maxLengthMm && stopPickupLengthMm + carLengthMm > maxLengthMm)
                        {
                            diagnostics.Add(
                                $"Car {car.ReportingMarks}: skipped at '{LocationName(stop, locations)}' — stop MAX-LENGTH budget ({maxLengthMm}mm) reached.");
                            continue;
                        }
                        if (!ConfirmReachable(stopNodeId, destinationNodeId, liveNodes, liveEdges, car, diagnostics)
                            || !PassesAcceptance(car, destination, destinationNodeId, nodeConfigById, committedLengthMm, diagnostics))
                            continue;

                        // The drop goes to the nearest later occurrence of the destination. With
                        // sequences {2, 5, 7} and the current stop at 3, the drop sequence is 5.
                        var dropSequence = destinationSequences.Where(seq => seq > stop.Sequence).Min();
                        EmitMove(
                            switchList, events, car, stop, destination, destinationGraphNodeId, destinationIndustryId,
                            dropSequence, false, trainId, layoutId, organizationId, manifestCars);
                        // The car is marked and the budgets are charged only after the move has
                        // been emitted.
                        alreadyMoved.Add(car.Id);
                        stopPickupCount++;
                        stopPickupLengthMm += carLengthMm;
                    }
                    else
                    {
                        // Reached when every sequence of the destination is earlier than the
                        // current stop.
                        diagnostics.Add(
                            $"Car {car.ReportingMarks}: destination '{destination.Name}' lies behind the current stop on the route; not selected.");
                    }
                }
            }

            // The switch list is added even when it holds no moves.
            _context.SwitchLists.Add(switchList);

            var manifest = BuildManifest(train, manifestCars);

            // OperationsRouteId was checked non-null at the start. MovesGenerated counts switch
            // list moves, while TotalCars counts manifest entries.
            var payload = new SwitchListGeneratedEventPayload
            {
                SwitchListId = switchList.Id,
                TrainId = trainId,
                OperationsRouteId = train.OperationsRouteId.Value,
                MovesGenerated = switchList.Moves.Count,
                TotalCars = manifestCars.Count,
                TotalLengthFeet = manifest.TotalLengthFeet,
            };
            var generatedEvent = OperationsEvent.Create(
                layoutId, organizationId,
                OperationsEventType.SwitchListGenerated,
                null,
                JsonSerializer.Serialize(payload));
            generatedEvent.SetTrain(trainId);
            generatedEvent.SetSession(opsSessionId);
            events.Add(generatedEvent);

            // The switch list is saved first and the events are appended afterwards. If the append
            // throws, the catch still reports failure even though the save has already completed.
            await _context.SaveChangesAsync(cancellationToken);
            await _eventStore.AppendAsync(events, cancellationToken);

            _logger.LogInformation("Built switch list {SwitchListId} for train {TrainId} on layout {LayoutId}: {Moves} moves, {Diagnostics} diagnostics",
                switchList.Id, trainId, layoutId, switchList.Moves.Count, diagnostics.Count);

            return new BuildSwitchListResult
            {
                Success = true,
                SwitchListId = switchList.Id,
                MovesGenerated = switchList.Moves.Count,
                Manifest = manifest,
                Diagnostics = diagnostics
            };
        }
        catch (Exception ex)
        {
            // The caller gets only a generic message plus the diagnostics gathered so far; the
            // exception detail goes only to the log.
            _logger.LogError(ex, "Error building switch list for train {TrainId} on layout {LayoutId}", trainId, layoutId);
            return new BuildSwitchListResult
            {
                Success = false,
                ErrorMessage = "Failed to build switch list",
                Diagnostics = diagnostics
            };
        }
    }
}
