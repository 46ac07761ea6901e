/*
 * Tracks freight cars and their waybills on a layout. Read methods list active cars, cars at an
 * industry, and cars whose waybill is ready for pickup. Command methods assign a waybill, advance
 * its cycle, spot or pull a car at an industry, set or clear bad order, and bill per diem for
 * foreign cars. Each command loads tracked entities through the context, applies domain methods,
 * persists everything with a single SaveChangesAsync, and returns a result object rather than
 * throwing. Car and waybill queries skip rows whose DeletedAt is set.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services;

public partial class CarForwardingService : ICarForwardingService
{
    /// <summary>
    /// Dependencies supplied through the constructor and kept for the service's lifetime; the
    /// methods here read and write entities only through _context.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CarForwardingService> _logger;
    private readonly IRoutePathfindingService _pathfinding;
    private readonly IDerivedGraphProvider _derivedGraphProvider;
    private readonly IEventStore _eventStore;
    private readonly ITrainViewAssembler _trainViewAssembler;
    private readonly ITrainGatingService _trainGating;

    public CarForwardingService(
        IApplicationDbContext context,
        ILogger<CarForwardingService> logger,
        IRoutePathfindingService pathfinding,
        IDerivedGraphProvider derivedGraphProvider,
        IEventStore eventStore,
        ITrainViewAssembler trainViewAssembler,
        ITrainGatingService trainGating)
    {
        _context = context;
        _logger = logger;
        _pathfinding = pathfinding;
        _derivedGraphProvider = derivedGraphProvider;
        _eventStore = eventStore;
        _trainViewAssembler = trainViewAssembler;
        _trainGating = trainGating;
    }

    // ===== Car Retrieval =====

    public async Task<List<CarCard>> GetActiveCarCardsAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // Includes only cars whose status is Active, so bad-order cars drop out of this list.
        // Results are sorted by reporting marks to give a stable display order.
        return await _context.CarCards
            .Where(c => c.LayoutId == layoutId &&
                       c.Status == CarCardStatus.Active &&
                       c.DeletedAt == null)
            .OrderBy(c => c.ReportingMarks)
            .ToListAsync(cancellationToken);
    }

    public async Task<List<CarCard>> GetCarCardsAtIndustryAsync(Guid industryId, CancellationToken cancellationToken = default)
    {
        // Matches on CurrentLocationId alone, so the industry id is not checked against a layout.
        // A car that has been pulled and no longer has a location is not returned.
        return await _context.CarCards
            .Where(c => c.CurrentLocationId == industryId &&
                       c.Status == CarCardStatus.Active &&
                       c.DeletedAt == null)
            .OrderBy(c => c.ReportingMarks)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Returns only cars that are at a location and have a waybill allowing pickup, either loaded
    /// and ready or waiting to return empty. Cars without a waybill are left out.
    /// </summary>
    public async Task<List<CarCardWithWaybill>> GetCarsReadyForPickupAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // Get cars with active waybills that are at industries
        var carCards = await _context.CarCards
            .Include(c => c.CurrentLocation)
            .Where(c => c.LayoutId == layoutId &&
                       c.Status == CarCardStatus.Active &&
                       c.CurrentLocationId != null &&
                       c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Waybills for every candidate car are fetched in one query instead of one query per car;
        // Contains on this list becomes an IN filter.
        var carCardIds = carCards.Select(c => c.Id).ToList();
        // Grouping then First leaves one waybill per car. Because the query has no ordering, when
        // a car has several waybills the one kept is whichever the database returns first.
        var waybills = (await _context.Waybills
            .Include(w => w.DestinationIndustry)
            .Where(w => w.CarCardId != null &&
                       carCardIds.Contains(w.CarCardId.Value) &&
                       w.DeletedAt == null)
            .ToListAsync(cancellationToken))
            .GroupBy(w => w.CarCardId!.Value)
            .ToDictionary(g => g.Key, g => g.First());

        var result = new List<CarCardWithWaybill>();
        foreach (var carCard in carCards)
        {
            // TryGetValue skips cars that have no attached waybill.
            if (waybills.TryGetValue(carCard.Id, out var waybill))
            {
                // Car is ready for pickup if waybill allows
                if (waybill.IsReadyForPickup() || waybill.NeedsEmptyReturn())
                {
                    // DestinationName stays null when the destination industry navigation did not
                    // load.
                    result.Add(new CarCardWithWaybill
                    {
                        CarCard = carCard,
                        CurrentWaybill = waybill,
                        DestinationName = waybill.DestinationIndustry?.Name,
                        Commodity = waybill.Commodity,
                        IsReadyForPickup = true
                    });
                }
            }
        }

        return result;
    }

    // ===== Car Assignment =====

    public async Task<CarForwardingResult> AssignWaybillToCarAsync(Guid carCardId, Guid waybillId, CancellationToken cancellationToken = default)
    {
        try
        {
            var carCard = await _context.CarCards
                .FirstOrDefaultAsync(c => c.Id == carCardId && c.DeletedAt == null, cancellationToken);
            if (carCard == null)
                return CarForwardingResult.Error("Car card not found");

            if (carCard.Status != CarCardStatus.Active)
                return CarForwardingResult.Error($"Car is not active (status: {carCard.Status})");

            var waybill = await _context.Waybills
                .FirstOrDefaultAsync(w => w.Id == waybillId && w.DeletedAt == null, cancellationToken);
            if (waybill == null)
                return CarForwardingResult.Error("Waybill not found");

            // A waybill can belong to only one car, so any existing CarCardId rejects the request,
            // even when it is the same car.
            if (waybill.CarCardId != null)
                return CarForwardingResult.Error("Waybill is already assigned to another car");

            // Assign waybill to car
            waybill.AttachToCarCard(carCardId);

            // Update car card to show assigned waybill
            carCard.AttachWaybill(waybill);

            // Both sides of the link are changed before this single save, so the waybill's
            // CarCardId and the car's waybill reference are written together.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Assigned waybill {WaybillNumber} to car {ReportingMarks}",
                waybill.WaybillNumber, carCard.ReportingMarks);

            return CarForwardingResult.Ok(carCard, waybill);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error assigning waybill {WaybillId} to car {CarCardId}", waybillId, carCardId);
            // Any failure is logged with the ids and reduced to a generic message, so exception
            // details never reach the caller.
            return CarForwardingResult.Error("Failed to assign waybill to car");
        }
    }

    // ===== Cycle Management =====

    public async Task<CarForwardingResult> AdvanceWaybillCycleAsync(Guid carCardId, CancellationToken cancellationToken = default)
    {
        try
        {
            var carCard = await _context.CarCards
                .FirstOrDefaultAsync(c => c.Id == carCardId && c.DeletedAt == null, cancellationToken);
            if (carCard == null)
                return CarForwardingResult.Error("Car card not found");

            // The waybill is found through its CarCardId, so a car counts as having a waybill only
            // after AssignWaybillToCarAsync has linked the two.
            var waybill = await _context.Waybills
                .Include(w => w.Steps)
                .FirstOrDefaultAsync(w => w.CarCardId == carCardId && w.DeletedAt == null, cancellationToken);
            if (waybill == null)
                return CarForwardingResult.Error("No waybill assigned to this car");

            // The step is formatted before and after the domain call so the log line can show the
            // transition.
            var previousStep = FormatStep(waybill);

            // Advance the cycle using domain methods
            carCard.CompleteWaybillCycle();

            var newStep = FormatStep(waybill);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Advanced car {ReportingMarks} from {PreviousStep} to {NewStep}",
                carCard.ReportingMarks, previousStep, newStep);

            return CarForwardingResult.Ok(carCard, waybill);
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException is returned with its own message, without logging, so a
            // rejection from a domain method reaches the caller as readable text. Other exceptions
            // fall through to the generic handler below.
            return CarForwardingResult.Error(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error advancing waybill cycle for car {CarCardId}", carCardId);
            return CarForwardingResult.Error("Failed to advance waybill cycle");
        }
    }

    public async Task<CarForwardingResult> SpotCarAtIndustryAsync(Guid carCardId, Guid industryId, string? trackDesignation = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var carCard = await _context.CarCards
                .FirstOrDefaultAsync(c => c.Id == carCardId && c.DeletedAt == null, cancellationToken);
            if (carCard == null)
                return CarForwardingResult.Error("Car card not found");

            // Only BadOrder is rejected here; any other non-Active status proceeds to the domain
            // call.
            if (carCard.Status == CarCardStatus.BadOrder)
                return CarForwardingResult.Error("Cannot spot a bad order car");

            var industry = await _context.LayoutIndustries
                .FirstOrDefaultAsync(i => i.Id == industryId && i.DeletedAt == null, cancellationToken);
            if (industry == null)
                return CarForwardingResult.Error("Industry not found");

            // Use domain method to spot car at industry
            carCard.SpotAtIndustry(industryId);
            // The location text is the industry name plus an optional track suffix. With name
            // "Mill" and track "2" it becomes "Mill - 2"; with no track it is just "Mill".
            carCard.MoveTo(industryId, industry.Name + (trackDesignation != null ? $" - {trackDesignation}" : ""));

            // Advance the waybill cycle
            var waybill = await _context.Waybills
                .FirstOrDefaultAsync(w => w.CarCardId == carCardId && w.DeletedAt == null, cancellationToken);

            // Having no waybill does not block spotting; the car still moves and the industry
            // still counts a delivery.
            if (waybill != null)
            {
                waybill.AdvanceCycle();
            }

            // Update industry metrics
            industry.RecordCarDelivery();

            // Car position, waybill cycle and industry metrics are all saved in this one call.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Spotted car {ReportingMarks} at {IndustryName} track {Track}",
                carCard.ReportingMarks, industry.Name, trackDesignation ?? "default");

            return CarForwardingResult.Ok(carCard, waybill);
        }
        catch (InvalidOperationException ex)
        {
            return CarForwardingResult.Error(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error spotting car {CarCardId} at industry {IndustryId}", carCardId, industryId);
            return CarForwardingResult.Error("Failed to spot car at industry");
        }
    }

    public async Task<CarForwardingResult> PullCarFromIndustryAsync(Guid carCardId, CancellationToken cancellationToken = default)
    {
        try
        {
            // The current location is loaded with the car so the industry can be reached without a
            // separate query.
            var carCard = await _context.CarCards
                .Include(c => c.CurrentLocation)
                .FirstOrDefaultAsync(c => c.Id == carCardId && c.DeletedAt == null, cancellationToken);
            if (carCard == null)
                return CarForwardingResult.Error("Car card not found");

            // A car with no location cannot be pulled. This check does not look at status, so a
            // bad-order car at an industry can still be pulled.
            if (carCard.CurrentLocationId == null)
                return CarForwardingResult.Error("Car is not at an industry");

            // The industry is read before Pull runs, so the pickup metric and the log name refer
            // to the place the car was at.
            var industry = carCard.CurrentLocation;

            // Use domain method to pull car
            carCard.Pull();

            // Update industry metrics
            industry?.RecordCarPickup();

            // Advance the waybill cycle
            var waybill = await _context.Waybills
                .FirstOrDefaultAsync(w => w.CarCardId == carCardId && w.DeletedAt == null, cancellationToken);

            // Missing waybills are tolerated here as in spotting, and the waybill cycle advances
            // once per pull.
            if (waybill != null)
            {
                waybill.AdvanceCycle();
            }

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Pulled car {ReportingMarks} from {IndustryName}",
                carCard.ReportingMarks, industry?.Name ?? "industry");

            return CarForwardingResult.Ok(carCard, waybill);
        }
        catch (InvalidOperationException ex)
        {
            return CarForwardingResult.Error(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error pulling car {CarCardId}", carCardId);
            return CarForwardingResult.Error("Failed to pull car from industry");
        }
    }

    /// <summary>
    /// The status is not checked first, and only the generic handler is present. A rejection from
    /// MarkBadOrder therefore comes back as the generic failure message, not the domain's own text.
    /// </summary>
    public async Task<CarForwardingResult> MarkCarBadOrderAsync(Guid carCardId, string reason, CancellationToken cancellationToken = default)
    {
        try
        {
            var carCard = await _context.CarCards
                .FirstOrDefaultAsync(c => c.Id == carCardId && c.DeletedAt == null, cancellationToken);
            if (carCard == null)
                return CarForwardingResult.Error("Car card not found");

            // Use domain method
            carCard.MarkBadOrder(reason);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Marked car {ReportingMarks} as bad order: {Reason}",
                carCard.ReportingMarks, reason);

            // No waybill is attached to the result, because bad-order changes only the car.
            return CarForwardingResult.Ok(carCard, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error marking car {CarCardId} as bad order", carCardId);
            return CarForwardingResult.Error("Failed to mark car as bad order");
        }
    }

    public async Task<CarForwardingResult> ClearBadOrderAsync(Guid carCardId, CancellationToken cancellationToken = default)
    {
        try
        {
            var carCard = await _context.CarCards
                .FirstOrDefaultAsync(c => c.Id == carCardId && c.DeletedAt == null, cancellationToken);
            if (carCard == null)
                return CarForwardingResult.Error("Car card not found");

            // The status is checked first so that clearing a car that is not bad order returns a
            // clear error, without calling the domain method.
            if (carCard.Status != CarCardStatus.BadOrder)
                return CarForwardingResult.Error("Car is not in bad order status");

            // Use domain method
            carCard.ClearBadOrder();

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Cleared bad order status for car {ReportingMarks}", carCard.ReportingMarks);

            // As with marking, the result carries the car only.
            return CarForwardingResult.Ok(carCard, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing bad order for car {CarCardId}", carCardId);
            return CarForwardingResult.Error("Failed to clear bad order status");
        }
    }

    // ===== Per Diem Charges =====

    public async Task<PerDiemResult> ProcessPerDiemChargesAsync(Guid layoutId, DateTime asOfDate, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get all foreign cars on the layout
            var foreignCars = await _context.CarCards
                .Where(c => c.LayoutId == layoutId &&
                           c.IsForeign &&
                           c.Status == CarCardStatus.Active &&
                           c.DeletedAt == null)
                .ToListAsync(cancellationToken);

            var charges = new List<PerDiemCharge>();
            decimal totalCharges = 0;

            foreach (var car in foreignCars)
            {
                // Calculate days on layout
                var daysOnLayout = (int)(asOfDate - car.CreatedAt).TotalDays;
                // The minimum is one day, which also covers an asOfDate that falls earlier than
                // CreatedAt and yields zero or a negative count.
                if (daysOnLayout < 1) daysOnLayout = 1;

                // A flat rate that is the same for every car and home road.
                var dailyRate = 35.00m; // Per diem rate per day
                var totalCharge = daysOnLayout * dailyRate;

                // Only the difference between the newly computed total and the amount already on
                // the car is added, so running this again for the same date adds nothing. For
                // example, 3 days gives 105.00; with 70.00 already recorded, 35.00 is added.
                car.AddPerDiemCharge(totalCharge - car.PerDiemCharges); // Add difference
                // The layout total sums each car's full computed charge, not the increments added
                // on this run.
                totalCharges += totalCharge;

                charges.Add(new PerDiemCharge
                {
                    CarCardId = car.Id,
                    ReportingMarks = car.ReportingMarks,
                    HomeRoad = car.HomeRoad,
                    DaysOnLayout = daysOnLayout,
                    DailyRate = dailyRate,
                    TotalCharge = totalCharge
                });
            }

            // A single save writes the per diem update for every car. If it fails, none of those
            // updates are persisted and the result reports failure.
            await _context.SaveChangesAsync(cancellationToken);

            // The total is logged with two decimal places after a literal dollar sign.
            _logger.LogInformation("Processed per diem for {CarCount} foreign cars on layout {LayoutId}, total charges: ${TotalCharges:F2}",
                foreignCars.Count, layoutId, totalCharges);

            return new PerDiemResult
            {
                Success = true,
                CarsProcessed = foreignCars.Count,
                TotalCharges = totalCharges,
                Charges = charges
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing per diem for layout {LayoutId}", layoutId);
            // On failure, the count and total keep their default values and the charge list is
            // left as the type initializes it.
            return new PerDiemResult { Success = false };
        }
    }
}
