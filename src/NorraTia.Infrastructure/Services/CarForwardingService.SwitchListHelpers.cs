/*
 * Helpers for building a train's switch list. ConfirmReachable checks through the pathfinding
 * service that a car's current graph node can reach its destination node. PassesAcceptance checks
 * the destination's acceptance overlay and keeps a running tally of spotted length per location.
 * EmitMove then records one car as a switch-list move, a manifest row and a CarRouted event.
 * BuildManifest totals the collected rows. Every rejection adds a diagnostic line naming the car,
 * so callers get a reason for each skipped car.
 */
using System.Text.Json;
using NorraTia.Application.Queries.Operations;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.ConfigJson;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Builds switch lists that move cars and manifests for trains.
/// </summary>
public partial class CarForwardingService : ICarForwardingService
{
    private static readonly decimal DefaultPerDiemRate = 35.00m;

    /// <summary>
    /// Only Steam, Transition and EarlyDiesel return true; a null era or any other era returns
    /// false.
    /// </summary>
    private static bool EraRequiresCaboose(RailroadEra? era)
    {
        return era is RailroadEra.Steam or RailroadEra.Transition or RailroadEra.EarlyDiesel;
    }

    private bool ConfirmReachable(
        Guid? carNodeId,
        Guid? destNodeId,
        IReadOnlyList<PathfindingNode> nodes,
        IReadOnlyList<PathfindingEdge> edges,
        CarCard car,
        List<string> diagnostics)
    {
        // A car whose current or destination node is not bound to the graph is rejected, since no
        // path can be searched without both ends.
        if (!carNodeId.HasValue || !destNodeId.HasValue)
        {
            diagnostics.Add($"Car {car.ReportingMarks}: current or destination node not bound to the graph; reachability unconfirmed, skipped.");
            return false;
        }

        // Identical nodes count as reachable without calling the pathfinder, even when the graph
        // has no nodes.
        if (carNodeId.Value == destNodeId.Value)
        {
            return true;
        }

        // With an empty node list there is nothing to search, so the car is rejected before
        // FindPath is called.
        if (nodes.Count == 0)
        {
            diagnostics.Add($"Car {car.ReportingMarks}: no derived graph nodes; reachability unconfirmed, skipped.");
            return false;
        }

        var path = _pathfinding.FindPath(carNodeId.Value, destNodeId.Value, nodes, edges);
        if (!path.Success)
        {
            diagnostics.Add($"Car {car.ReportingMarks}: destination unreachable from its current location ({path.ErrorMessage ?? "no path"}); skipped.");
            return false;
        }

        return true;
    }

    private static bool PassesAcceptance(
        CarCard car,
        OperationsLocation destLocation,
        Guid? destNodeId,
        IReadOnlyDictionary<Guid, string> configJsonByNode,
        Dictionary<Guid, decimal> spottedLengthByLocation,
        List<string> diagnostics)
    {
        string? overlayJson = null;
        // The overlay JSON stays null when there is no destination node or the node has no stored
        // config.
        if (destNodeId is Guid nodeId)
        {
            configJsonByNode.TryGetValue(nodeId, out overlayJson);
        }

        var overlay = AcceptanceOverlayConfig.Read(overlayJson);

        // The checks run in order (car type, road, length) and stop at the first failure, so each
        // skipped car gets a single diagnostic.
        if (!overlay.AcceptsCarType(car.AarCarType))
        {
            diagnostics.Add($"Car {car.ReportingMarks}: destination '{destLocation.Name}' does not accept car type '{car.AarCarType}'; skipped.");
            return false;
        }

        if (!overlay.AcceptsRoad(car.ReportingMarks))
        {
            diagnostics.Add($"Car {car.ReportingMarks}: destination '{destLocation.Name}' does not accept road '{car.ReportingMarks}'; skipped.");
            return false;
        }

        var carLengthMm = LengthFeetToMm(car.LengthFeet);
        // A location not yet in the tally counts as 0 mm already spotted.
        var spottedMm = spottedLengthByLocation.TryGetValue(destLocation.Id, out var spotted) ? spotted : 0m;

        if (!overlay.AcceptsLength(spottedMm, carLengthMm))
        {
            diagnostics.Add($"Car {car.ReportingMarks}: destination '{destLocation.Name}' length capacity ({overlay.LengthCapacityMm}mm) exceeded — {spottedMm}mm spotted + {carLengthMm}mm car; skipped.");
            return false;
        }

        // The tally grows only after every check passes, so a rejected car uses no capacity. For
        // example, two 40 ft cars bring the location to 24384 mm for the next car checked.
        spottedLengthByLocation[destLocation.Id] = spottedMm + carLengthMm;
        return true;
    }

    private void EmitMove(
        SwitchList switchList,
        List<OperationsEvent> events,
        CarCard car,
        OperationsRouteLocation stop,
        OperationsLocation destLocation,
        Guid? destNodeId,
        Guid? destIndustryId,
        int destSequence,
        bool isSetOut,
        Guid trainId,
        Guid layoutId,
        Guid organizationId,
        List<ManifestCarDto> manifestCars)
    {
        var moveType = isSetOut ? SwitchMoveType.SetOut : SwitchMoveType.PickUp;
        var move = SwitchMove.CreateIndustryMove(
            switchList.Id,
            moveType,
            car.ReportingMarks,
            car.CurrentLocationId,
            destLocation.Name,
            car.Id);

        // Treated as empty when the car has no waybill or its waybill has no current step.
        var isLoaded = car.CurrentWaybill?.CurrentStep?.IsLoaded ?? false;
        move.SetCarDetails(car.CarTypeDescription, car.CurrentWaybill?.Commodity, isLoaded);
        switchList.AddMove(move);

        manifestCars.Add(new ManifestCarDto
        {
            CarCardId = car.Id,
            ReportingMarks = car.ReportingMarks,
            AarCarType = car.AarCarType,
            CarTypeDescription = car.CarTypeDescription,
            Position = manifestCars.Count + 1,
            DestinationBlock = destLocation.Name,
            Destination = destLocation.Name,
            IsLoaded = isLoaded,
            Commodity = isLoaded ? car.CurrentWaybill?.Commodity ?? string.Empty : "Empty",
            WeightLbs = car.LightWeightLbs ?? 0,
            LengthFeet = car.LengthFeet ?? 0m,
        });

        var payload = new CarRoutedEventPayload
        {
            CarCardId = car.Id,
            ReportingMarks = car.ReportingMarks,
            DestinationIndustryId = destIndustryId,
            DestinationLocationId = destLocation.Id,
            DestinationNodeId = destNodeId,
            DestinationSequence = destSequence,
            IsSetOut = isSetOut,
        };

        var routedEvent = OperationsEvent.Create(
            layoutId,
            organizationId,
            OperationsEventType.CarRouted,
            destNodeId,
            JsonSerializer.Serialize(payload));
        // The event is tied to this train and to the switch list's operating session.
        routedEvent.SetTrain(trainId);
        routedEvent.SetSession(switchList.OpsSessionId);
        events.Add(routedEvent);
    }

    private static GetTrainManifestResult BuildManifest(Train train, List<ManifestCarDto> cars)
    {
        // Tonnage is total weight divided by 2000, rounded to two places. For example, 130000 lb
        // gives 65.00. BlockOrder lists each destination name once, in order of first appearance.
        return new GetTrainManifestResult
        {
            Success = true,
            TrainName = train.Name,
            TrainType = train.TrainType,
            Cars = cars,
            TotalLengthFeet = cars.Sum(c => c.LengthFeet),
            TotalWeightLbs = cars.Sum(c => c.WeightLbs),
            TotalTonnage = Math.Round(cars.Sum(c => c.WeightLbs) / 2000m, 2),
            BlockOrder = cars.Select(c => c.DestinationBlock).Distinct().ToList(),
        };
    }

    private static decimal LengthFeetToMm(decimal? lengthFeet)
    {
        // 304.8 mm per foot; a missing length counts as 0 mm. For example, 50 ft gives 15240 mm.
        return lengthFeet.HasValue ? lengthFeet.Value * 304.8m : 0m;
    }

    private static string LocationName(OperationsRouteLocation stop, IReadOnlyCollection<OperationsLocation> locations)
    {
        // Falls back to the location id as text when no matching location is found.
        return locations.FirstOrDefault(l => l.Id == stop.OperationsLocationId)?.Name
            ?? stop.OperationsLocationId.ToString();
    }

    private static string FormatStep(Waybill? waybill)
    {
        if (waybill is null)
        {
            return "Step ? (none)";
        }

        // "no-step" covers a waybill with no current step.
        var state = waybill.CurrentStep?.IsLoaded switch
        {
            true => "Loaded",
            false => "Empty",
            null => "no-step",
        };

        return $"Step {waybill.CurrentStepNumber} ({state})";
    }
}
