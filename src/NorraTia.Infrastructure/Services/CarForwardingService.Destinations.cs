/*
 * Provides the read and update paths for car forwarding on a layout. It lists foreign cars with
 * their days on the layout and per-diem charges, closes a waybill cycle by detaching a car's
 * waybill and optionally attaching another, and counts layout-wide totals. The private helpers
 * decide whether a car sits at a route stop and pick a demand-driven destination. To do that they
 * walk the stops ahead, map each location's SourceCellId to a graph node through a snapshot
 * dictionary, and read that node's spur schedule from config JSON. Demand is drawn down in a
 * dictionary the caller supplies, so reusing it across cars makes one schedule item's count shared
 * among them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.RailCommand.Trains;
using NorraTia.Domain.RailCommand.ConfigJson;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Application.Services.Operations;
using NorraTia.Application.Services.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Services;

public partial class CarForwardingService : ICarForwardingService
{
    public async Task<List<ForeignCarStatus>> GetForeignCarsAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // Only foreign cars on this layout that are not soft-deleted are loaded into memory; the
        // rest of the method works on this list.
        var foreignCars = await _context.CarCards
            .Where(c => c.LayoutId == layoutId && c.IsForeign && c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var foreignCarIds = foreignCars.Select(c => c.Id).ToList();

        // Steps are included so that CurrentStep can be read in memory below; an empty id list
        // yields no waybills.
        var waybills = await _context.Waybills
            .Include(w => w.Steps)
            .Where(w => w.CarCardId != null && foreignCarIds.Contains(w.CarCardId.Value) && w.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Keeps one waybill per car, the first in returned order, so the lookup below sees at most
        // one per car.
        var waybillsByCarCard = waybills
            .GroupBy(w => w.CarCardId!.Value)
            .ToDictionary(g => g.Key, g => g.First());

        var result = new List<ForeignCarStatus>();

        foreach (var car in foreignCars)
        {
            waybillsByCarCard.TryGetValue(car.Id, out var waybill);
            // Whole days are truncated: 36 hours gives 1, and 10 hours gives 0, which the next
            // check raises to 1.
            var daysOnLayout = (int)(DateTime.UtcNow - car.CreatedAt).TotalDays;

            // Minimum 1 day for calculation
            if (daysOnLayout < 1) daysOnLayout = 1;

            result.Add(new ForeignCarStatus
            {
                CarCardId = car.Id,
                ReportingMarks = car.ReportingMarks,
                HomeRoad = car.HomeRoad,
                CurrentLocation = car.CurrentLocationDescription ?? "In transit",
                DaysOnLayout = daysOnLayout,
                AccumulatedCharges = car.PerDiemCharges,
                CurrentStepNumber = waybill?.CurrentStepNumber,
                IsLoaded = waybill?.CurrentStep?.IsLoaded
            });
        }

        // Cars that have stayed longest come first.
        return result.OrderByDescending(c => c.DaysOnLayout).ToList();
    }

    public async Task<CarForwardingResult> CompleteWaybillCycleAsync(
        Guid carCardId,
        Guid? newWaybillId = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var carCard = await _context.CarCards
                .FirstOrDefaultAsync(c => c.Id == carCardId && c.DeletedAt == null, cancellationToken);

            if (carCard == null)
            {
                return CarForwardingResult.Error("Car card not found");
            }

            // Detach current waybill from car card
            var currentWaybill = await _context.Waybills
                .FirstOrDefaultAsync(w => w.CarCardId == carCardId && w.DeletedAt == null, cancellationToken);

            // Only the first non-deleted waybill bound to the car is detached; a car with none
            // simply skips this step.
            if (currentWaybill != null)
            {
                currentWaybill.DetachFromCarCard();
            }

            // Attach new waybill if provided
            Waybill? newWaybill = null;
            if (newWaybillId.HasValue)
            {
                // An id that matches no live waybill is not an error: the cycle still completes
                // and the result carries a null waybill.
                newWaybill = await _context.Waybills
                    .FirstOrDefaultAsync(w => w.Id == newWaybillId.Value && w.DeletedAt == null, cancellationToken);

                if (newWaybill != null)
                {
                    // Both sides of the link are set before the single save, so the detach and the
                    // attach are persisted together.
                    newWaybill.AttachToCarCard(carCardId);
                    carCard.AttachWaybill(newWaybill);
                }
            }

            await _context.SaveChangesAsync(cancellationToken);

            // The flag logged reflects whether an id was passed, not whether that waybill was
            // found.
            _logger.LogInformation(
                "Completed waybill cycle for car {ReportingMarks}, new waybill: {HasNewWaybill}",
                carCard.ReportingMarks, newWaybillId.HasValue);

            return CarForwardingResult.Ok(carCard, newWaybill);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is turned into an Error result instead of
            // propagating to the caller.
            _logger.LogError(ex, "Error completing waybill cycle for car {CarCardId}", carCardId);
            return CarForwardingResult.Error("Failed to complete waybill cycle");
        }
    }

    public async Task<CarForwardingStats> GetLayoutStatsAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // "Today" is the UTC calendar date, so completions are bucketed by UTC midnight.
        var today = DateTime.UtcNow.Date;

        var carCards = await _context.CarCards
            .Where(c => c.LayoutId == layoutId && c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var waybills = await _context.Waybills
            .Include(w => w.Steps)
            .Where(w => w.LayoutId == layoutId && w.CarCardId != null && w.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // This count runs in the database and, unlike the list above, includes waybills no longer
        // attached to a car.
        var completedToday = await _context.Waybills
            .Where(w => w.LayoutId == layoutId &&
                       w.CompletedAt != null &&
                       w.CompletedAt.Value.Date == today &&
                       w.DeletedAt == null)
            .CountAsync(cancellationToken);

        // All counts except the completed-today figure are computed in memory from the two lists
        // loaded above.
        return new CarForwardingStats
        {
            TotalCarCards = carCards.Count,
            ActiveCars = carCards.Count(c => c.Status == CarCardStatus.Active),
            CarsInTransit = waybills.Count(w => w.Status == WaybillStatus.InTransit),
            CarsAtIndustries = carCards.Count(c => c.CurrentLocationId != null),
            CarsReadyForPickup = waybills.Count(w => w.CurrentStep?.IsLoaded == true),
            BadOrderCars = carCards.Count(c => c.Status == CarCardStatus.BadOrder),
            ForeignCars = carCards.Count(c => c.IsForeign),
            TotalPerDiemCharges = carCards.Where(c => c.IsForeign).Sum(c => c.PerDiemCharges),
            WaybillsInProgress = waybills.Count(w => w.CurrentStepNumber > 0 && w.Steps.Any(s => s.DeletedAt == null)),
            WaybillsCompletedToday = completedToday
        };
    }

    /// <summary>
    /// Matches on graph node first, because that is the more precise match, and falls back to
    /// comparing operations locations.
    /// </summary>
    private static bool IsCarAtStop(
        CarCard car,
        OperationsRouteLocation stop,
        Guid? stopNodeId,
        IReadOnlyCollection<LayoutIndustry> industries,
        IReadOnlyCollection<OperationsLocation> locations,
        IReadOnlyDictionary<Guid, Guid?> cellToNode)
    {
        // A car with no current location is never at any stop.
        if (car.CurrentLocationId is null) return false;

        // Prefer the graph node resolved from the car's industry SourceCellId.
        var carIndustry = industries.FirstOrDefault(i => i.Id == car.CurrentLocationId.Value && !i.DeletedAt.HasValue);
        // If the car's industry is missing or deleted, its SourceCellId is null, and so the node
        // id is null too.
        var carNodeId = ResolveSnapshotNodeId(carIndustry?.SourceCellId, cellToNode);
        // Both node ids must resolve; if only one does, the location comparison below decides.
        if (carNodeId.HasValue && stopNodeId.HasValue)
        {
            return carNodeId.Value == stopNodeId.Value;
        }

        // Otherwise compare the operations location the car's location resolves to.
        var resolvedLocation = IndustryLocationResolver.ResolveLocation(
            car.CurrentLocationId.Value, industries, locations);
        return resolvedLocation is not null && resolvedLocation.Id == stop.OperationsLocationId;
    }

    /// <summary>
    /// SourceCellId of the operations location a route stop references.
    /// </summary>
    private static Guid? StopSourceCellId(
        OperationsRouteLocation stop,
        IReadOnlyCollection<OperationsLocation> locations)
        => locations.FirstOrDefault(l => l.Id == stop.OperationsLocationId && !l.DeletedAt.HasValue)?.SourceCellId;

    /// <summary>
    /// Industry-or-OLT SourceCellId to graph NodeId through the generation
    /// snapshot.
    /// </summary>
    private static Guid? ResolveSnapshotNodeId(Guid? sourceCellId, IReadOnlyDictionary<Guid, Guid?> cellToNode)
    {
        // A cell that is present but mapped to null also yields null.
        if (sourceCellId is null || cellToNode is null) return null;
        return cellToNode.TryGetValue(sourceCellId.Value, out var nodeId) ? nodeId : null;
    }

    /// <summary>
    /// Walk: WaybillStep.DestinationIndustryId → Waybill.DestinationIndustryId.
    /// </summary>
    private static Guid? ResolveCarDestinationIndustryId(CarCard car)
    {
        var waybill = car.CurrentWaybill;
        if (waybill is null) return null;

        // The current step's destination wins over the waybill's own; Guid.Empty counts as unset
        // at both levels.
        var stepDest = waybill.CurrentStep?.DestinationIndustryId;
        if (stepDest is { } t && t != Guid.Empty) return t;

        if (waybill.DestinationIndustryId != Guid.Empty) return waybill.DestinationIndustryId;
        return null;
    }

    /// <summary>
    /// First spur at or after the stop whose schedule still demands this car;
    /// an empty with no demand is routed home to a yard or staging location.
    /// </summary>
    private async Task<OperationsLocation?> DeriveDemandDestinationAsync(
        CarCard car,
        OperationsRouteLocation stop,
        IReadOnlyList<OperationsRouteLocation> stops,
        IReadOnlyCollection<OperationsLocation> locations,
        IReadOnlyDictionary<Guid, string> configJsonByNode,
        IReadOnlyDictionary<Guid, Guid?> cellToNode,
        IReadOnlyDictionary<Guid, SpurSchedule> schedulesById,
        IReadOnlyDictionary<Guid, string> loadNamesById,
        TrainView trainView,
        Dictionary<Guid, int> remainingDemandByItem,
        Guid organizationId,
        Guid layoutId,
        List<string> diagnostics,
        CancellationToken cancellationToken)
    {
        // Includes the current stop and keeps route order with duplicates removed. For example,
        // stops 1:A, 2:B, 3:A with the current stop at 2 give [B, A].
        var aheadLocationIds = stops
            .Where(s => s.Sequence >= stop.Sequence)
            .OrderBy(s => s.Sequence)
            .Select(s => s.OperationsLocationId)
            .Distinct()
            .ToList();

        foreach (var locationId in aheadLocationIds)
        {
            var spurLocation = locations.FirstOrDefault(l => l.Id == locationId && !l.DeletedAt.HasValue);
            if (spurLocation is null) continue;

            var nodeId = ResolveSnapshotNodeId(spurLocation.SourceCellId, cellToNode);
            // Spurs whose cell has no node or no config JSON are skipped without a diagnostic.
            if (nodeId is null || !configJsonByNode.TryGetValue(nodeId.Value, out var configJson)) continue;

            var scheduleId = SpurScheduleConfig.Read(configJson);
            if (scheduleId is null) continue;

            if (!schedulesById.TryGetValue(scheduleId.Value, out var schedule))
            {
                diagnostics.Add($"Car {car.ReportingMarks}: spur '{spurLocation.Name}' references an unresolved spur schedule; skipped that spur.");
                continue;
            }

            // Random selection only adds a note here; the items are still walked in the fixed
            // order below.
            if (schedule.SelectionMode == SpurScheduleSelectionMode.Random)
            {
                diagnostics.Add($"Car {car.ReportingMarks}: spur '{spurLocation.Name}' uses Random selection (deterministic seed not yet available); evaluated Sequentially.");
            }

            // Ordering by Sequence and then Id gives a repeatable pick when sequences tie.
            var items = schedule.Items
                .Where(i => !i.DeletedAt.HasValue && DemandSatisfiesCar(i, car))
                .OrderBy(i => i.Sequence)
                .ThenBy(i => i.Id);

            foreach (var item in items)
            {
                // An item not yet in the dictionary starts at its Count. With Count 2, the first
                // car stores 1, the second stores 0, and a third skips the item.
                if (!remainingDemandByItem.TryGetValue(item.Id, out var remaining))
                {
                    remaining = item.Count;
                }
                if (remaining <= 0) continue;

                // The gate is checked before decrementing, so a train that is not permitted leaves
                // the demand for later cars.
                if (!await _trainGating.IsPermittedAsync(
                    organizationId, layoutId, item.TrainDescriptionId, trainView, cancellationToken))
                {
                    continue;
                }

                remainingDemandByItem[item.Id] = remaining - 1;
                // Uses the load's name when known, the word "load" for an unnamed load, and
                // "empty" when the car carries none.
                var loadLabel = car.CurrentLoadId is { } loadId && loadNamesById.TryGetValue(loadId, out var loadName)
                    ? loadName
                    : car.CurrentLoadId.HasValue ? "load" : "empty";
                diagnostics.Add($"Car {car.ReportingMarks}: demand-derived destination '{spurLocation.Name}' (schedule item seq {item.Sequence}, {car.AarCarType}/{loadLabel}).");
                return spurLocation;
            }
        }

        // Loaded cars are never sent home; only empties fall through to the yard and staging
        // search.
        if (car.CurrentLoadId.HasValue)
        {
            diagnostics.Add($"Car {car.ReportingMarks}: no spur on the route demands this loaded car and it has no waybill destination; skipped.");
            return null;
        }

        // Picks the first yard or staging location ahead in route order, which may be the current
        // stop itself.
        foreach (var locationId in aheadLocationIds)
        {
            var home = locations.FirstOrDefault(l => l.Id == locationId
                && !l.DeletedAt.HasValue
                && (l.LocationType == OperationsLocationType.Yard || l.LocationType == OperationsLocationType.Staging));
            if (home is not null)
            {
                diagnostics.Add($"Car {car.ReportingMarks}: no demand — empty routed home to '{home.Name}'.");
                return home;
            }
        }

        diagnostics.Add($"Car {car.ReportingMarks}: no demand and no yard/staging on the route to send the empty home; skipped.");
        return null;
    }

    /// <summary>
    /// The car type must match, ignoring case. An item with no demanded load accepts any car of
    /// that type, loaded or empty. One with a demanded load needs the same load, so an empty car
    /// never matches it.
    /// </summary>
    private static bool DemandSatisfiesCar(SpurScheduleItem item, CarCard car)
    {
        if (!string.Equals(item.CarTypeCode, car.AarCarType, StringComparison.OrdinalIgnoreCase)) return false;

        if (item.DemandLoadId.HasValue) return item.DemandLoadId == car.CurrentLoadId;
        return true;
    }
}
