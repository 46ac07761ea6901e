/*
 * Moves simulated freight loads along their routes for every active era and records what happened
 * to each load as an event. AdvanceAllLoadsAsync reads the active eras and runs
 * AdvanceLoadsForEraAsync once per era, adding the per-era counters into one result. Within an
 * era, loads that are in transit or at a hub move forward by their own daily distance and become
 * delivered when they reach the end. Loads still in Created status are then set in transit with a
 * departure event. The shared context tracks these changes and saves them once per era, and the
 * remaining active count is read back afterwards.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Infrastructure.Services.Simulation;

public class LoadAdvancementService : ILoadAdvancementService
{
    /// <summary>
    /// Used both to query loads and to track their changed state, so the status changes and queued
    /// events in AdvanceLoadsForEraAsync reach the database only through its SaveChangesAsync call.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Supplies the shift number stamped on every load event this service creates.
    /// </summary>
    private readonly IOperationsClockService _clockService;
    private readonly ILogger<LoadAdvancementService> _logger;

    public LoadAdvancementService(
        IApplicationDbContext context,
        IOperationsClockService clockService,
        ILogger<LoadAdvancementService> logger)
    {
        _context = context;
        _clockService = clockService;
        _logger = logger;
    }

    /// <summary>
    /// Each era saves its own changes, so an exception from a later era leaves earlier eras already
    /// saved. Totals are field-wise sums: two eras delivering 3 and 2 loads give LoadsDelivered 5.
    /// With no active eras, the result is all zeros.
    /// </summary>
    public async Task<LoadAdvancementResult> AdvanceAllLoadsAsync(CancellationToken cancellationToken = default)
    {
        var activeEras = await _context.SimEras
            .Where(e => e.IsActive)
            .ToListAsync(cancellationToken);

        var totalResult = new LoadAdvancementResult();

        foreach (var era in activeEras)
        {
            // The era's current episode number becomes the episode on every event and the delivery
            // episode for that era's loads.
            var result = await AdvanceLoadsForEraAsync(era.Id, era.CurrentEpisodeNumber, cancellationToken);
            totalResult = new LoadAdvancementResult
            {
                LoadsProcessed = totalResult.LoadsProcessed + result.LoadsProcessed,
                LoadsAdvanced = totalResult.LoadsAdvanced + result.LoadsAdvanced,
                LoadsArrivedAtHub = totalResult.LoadsArrivedAtHub + result.LoadsArrivedAtHub,
                LoadsDelivered = totalResult.LoadsDelivered + result.LoadsDelivered,
                Errors = totalResult.Errors + result.Errors,
                ActiveLoadsRemaining = totalResult.ActiveLoadsRemaining + result.ActiveLoadsRemaining
            };
        }

        return totalResult;
    }

    public async Task<LoadAdvancementResult> AdvanceLoadsForEraAsync(
        int eraId,
        int currentEpisodeNumber,
        CancellationToken cancellationToken = default)
    {
        // Query ALL active loads for this era.
        var activeLoads = await _context.SimLoads
            .Where(l => l.EraId == eraId
                     && (l.Status == SimLoadStatus.InTransit
                      || l.Status == SimLoadStatus.AtHub))
            .ToListAsync(cancellationToken);

        // The method returns early only if there are neither moving loads nor Created loads. If
        // only Created loads exist, it continues so that their departures are generated. The early
        // exit returns an empty result and saves nothing.
        if (activeLoads.Count == 0
            && !await _context.SimLoads.AnyAsync(
                l => l.EraId == eraId && l.Status == SimLoadStatus.Created,
                cancellationToken))
        {
            _logger.LogDebug("No active loads to advance for era {EraId}", eraId);
            return new LoadAdvancementResult();
        }

        _logger.LogInformation(
            "Advancing {Count} active loads for era {EraId} at episode {Episode}",
            activeLoads.Count, eraId, currentEpisodeNumber);

        // Each load that is processed without error counts toward exactly one of advanced or
        // delivered. Errors counts loads whose processing threw.
        var advanced = 0;
        var arrivedAtHub = 0;
        var delivered = 0;
        var errors = 0;

        foreach (var load in activeLoads)
        {
            // The per-load try lets a failing load be logged and counted while the loop moves on
            // to the next one.
            try
            {
                // Transition AtHub loads back to InTransit (they came through the hub)
                if (load.Status == SimLoadStatus.AtHub)
                {
                    load.MarkInTransit();
                }

                // Get the per-load daily distance
                var dailyDistance = load.GetDailyAdvanceDistance();
                // The position is captured before AdvancePosition changes it, so the event text
                // and the log can show the move. For example, a 200-mile daily distance from 120
                // shows as 120 -> 320 mi.
                var previousPosition = load.CurrentPositionMiles;

                // A true result means the advance reached the destination, so the load takes the
                // delivery branch instead of the advance branch.
                var isDelivered = load.AdvancePosition(dailyDistance);

                if (isDelivered)
                {
                    load.MarkDelivered(currentEpisodeNumber);
                    delivered++;

                    // A delivery event is placed at the full route distance. The transit days are
                    // the current episode minus the creation episode, so episode 14 minus episode
                    // 10 gives 4 days.
                    var deliverEvent = SimLoadEvent.Create(
                        simLoadId: load.Id,
                        episodeNumber: currentEpisodeNumber,
                        shiftNumber: _clockService.GetCurrentShiftNumber(),
                        elapsedTimeFromShiftStart: TimeSpan.Zero,
                        eventType: SimLoadEventType.Delivered,
                        locationName: load.DestinationName,
                        positionMiles: load.TotalDistanceMiles,
                        description: $"Delivered {load.CarCount} cars of {load.Commodity} " +
                            $"({load.WeightTons:F0}T) " +
                            $"from {load.OriginName} to {load.DestinationName}. " +
                            $"Transit: {currentEpisodeNumber - load.CreatedOnEpisode} days.",
                        processedBy: "DailyBoundaryProcessor",
                        isDailyBoundaryEvent: false,
                        locationRegion: load.DestinationRegion);

                    // Adding only queues the event; it is written by the single save after both
                    // loops.
                    _context.SimLoadEvents.Add(deliverEvent);

                    _logger.LogInformation(
                        "  DELIVERED: {WaybillNumber} ({Commodity}) " +
                        "{Origin} -> {Destination} ({Distance:F0} mi, {Days} days)",
                        load.WaybillNumber, load.Commodity,
                        load.OriginName, load.DestinationName,
                        load.TotalDistanceMiles, currentEpisodeNumber - load.CreatedOnEpisode);
                }
                else
                {
                    advanced++;

                    // A load that does not arrive is recorded as a HubPassed event at its current
                    // location and position, with no region attached.
                    var advanceEvent = SimLoadEvent.Create(
                        simLoadId: load.Id,
                        episodeNumber: currentEpisodeNumber,
                        shiftNumber: _clockService.GetCurrentShiftNumber(),
                        elapsedTimeFromShiftStart: TimeSpan.Zero,
                        eventType: SimLoadEventType.HubPassed,
                        locationName: load.CurrentLocationName,
                        positionMiles: load.CurrentPositionMiles,
                        description: $"Advanced {dailyDistance:F0} mi " +
                            $"({previousPosition:F0} -> {load.CurrentPositionMiles:F0} mi). " +
                            $"{load.GetRemainingDistance():F0} mi remaining. " +
                            $"ETA: {load.GetEstimatedDaysRemaining()} day(s).",
                        processedBy: "DailyBoundaryProcessor",
                        isDailyBoundaryEvent: false);

                    _context.SimLoadEvents.Add(advanceEvent);

                    _logger.LogDebug(
                        "  Advanced: {WaybillNumber} ({Commodity}) " +
                        "{PrevPos:F0} -> {NewPos:F0} mi ({Remaining:F0} mi remaining, ETA {Days}d)",
                        load.WaybillNumber, load.Commodity,
                        previousPosition, load.CurrentPositionMiles,
                        load.GetRemainingDistance(), load.GetEstimatedDaysRemaining());
                }
            }
            catch (Exception ex)
            {
                errors++;
                _logger.LogError(ex,
                    "Error advancing load {LoadId} ({WaybillNumber})",
                    load.Id, load.WaybillNumber);
            }
        }

        // Also generate departure events for any new loads created
        // during this boundary (loads manifested but not yet advanced)
        var createdLoads = await _context.SimLoads
            .Where(l => l.EraId == eraId
                     && l.Status == SimLoadStatus.Created)
            .ToListAsync(cancellationToken);

        // Created loads are read only after the advance loop. As a result, a load departing at
        // this boundary is not moved until the next call, and its departure event sits at position
        // zero.
        foreach (var load in createdLoads)
        {
            // This loop has no try. An exception here escapes before the save, so none of this
            // era's changes are written.
            load.MarkInTransit();

            var departEvent = SimLoadEvent.Create(
                simLoadId: load.Id,
                episodeNumber: currentEpisodeNumber,
                shiftNumber: _clockService.GetCurrentShiftNumber(),
                elapsedTimeFromShiftStart: TimeSpan.Zero,
                eventType: SimLoadEventType.Departed,
                locationName: load.OriginName,
                positionMiles: 0,
                description: $"Departed {load.OriginName} with {load.CarCount} cars of {load.Commodity} " +
                    $"bound for {load.DestinationName} ({load.TotalDistanceMiles:F0} mi, " +
                    $"ETA {load.GetEstimatedDaysRemaining()} days).",
                processedBy: "DailyBoundaryProcessor",
                isDailyBoundaryEvent: false,
                locationRegion: load.OriginRegion);

            _context.SimLoadEvents.Add(departEvent);
        }

        // One save persists every status change and queued event for the era together.
        await _context.SaveChangesAsync(cancellationToken);

        // The count is read after the save. It therefore includes loads that just departed and
        // leaves out loads that were just delivered.
        var remaining = await GetActiveLoadCountAsync(eraId, cancellationToken);
        _logger.LogInformation(
            "Era {EraId} load advancement: {Advanced} advanced, {Hub} at hub, {Delivered} delivered, " +
            "{NewDepartures} new departures, {Errors} errors, {Active} active remaining",
            eraId, advanced, arrivedAtHub, delivered, createdLoads.Count, errors, remaining);

        // LoadsProcessed counts the moving loads and the new departures together, including any
        // moving loads that raised errors.
        return new LoadAdvancementResult
        {
            LoadsProcessed = activeLoads.Count + createdLoads.Count,
            LoadsAdvanced = advanced,
            LoadsArrivedAtHub = arrivedAtHub,
            LoadsDelivered = delivered,
            Errors = errors,
            ActiveLoadsRemaining = remaining
        };
    }

    /// <summary>
    /// Created loads count as active here, in addition to loads in transit or at a hub.
    /// </summary>
    public async Task<int> GetActiveLoadCountAsync(
        int eraId,
        CancellationToken cancellationToken = default)
    {
        return await _context.SimLoads
            .Where(l => l.EraId == eraId
                     && (l.Status == SimLoadStatus.Created
                      || l.Status == SimLoadStatus.InTransit
                      || l.Status == SimLoadStatus.AtHub))
            .CountAsync(cancellationToken);
    }

    public async Task<int> GetTodayDeliveryCountAsync(
        int eraId,
        CancellationToken cancellationToken = default)
    {
        // "Today" comes from the real UTC clock rather than the simulation episode. A load counts
        // when its DeliveredAt is at or after midnight UTC of the current day, so a delivery at
        // 23:00 UTC the day before is not counted.
        var todayUtc = DateTime.UtcNow.Date;
        return await _context.SimLoads
            .Where(l => l.EraId == eraId
                     && l.Status == SimLoadStatus.Delivered
                     && l.DeliveredAt != null
                     && l.DeliveredAt >= todayUtc)
            .CountAsync(cancellationToken);
    }
}
