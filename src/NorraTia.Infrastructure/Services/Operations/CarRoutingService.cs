/*
 * Decides where car cards on a layout should go next, and separately applies a chosen move.
 * RouteCarAsync and RouteAllCarsAsync load cars with their waybill, plus the layout's active,
 * non-deleted industries, then pass each car through DetermineRouting. DetermineRouting tries the
 * loaded, empty and spotting cases in that order and falls back to holding the car in place. The
 * routing methods only compute decisions and never call SaveChangesAsync. MoveCarAsync is the step
 * that changes state: it checks destination capacity, updates source and destination counts and
 * the car's location, then saves once.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services.Operations;

/// <summary>
/// Determines where a car should go based on its waybill.
/// Follows the waybill chain: current step → destination industry → find matching track.
/// </summary>
public class CarRoutingService : ICarRoutingService
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CarRoutingService> _logger;

    public CarRoutingService(IApplicationDbContext context, ILogger<CarRoutingService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Determines the next destination for a car based on its waybill:
    /// 1. If loaded: destination from waybill current step
    /// 2. If empty: an industry that can load its car type, otherwise a yard for staging
    /// 3. If it needs spotting: its destination industry
    /// 4. Otherwise: hold in place
    /// </summary>
    public async Task<RoutingDecision> RouteCarAsync(Guid carCardId, CancellationToken ct = default)
    {
        // Soft-deleted cards count as not found. CurrentWaybill must be included because
        // DetermineRouting reads the waybill and its current step from it.
        var car = await _context.CarCards
            .Include(c => c.CurrentWaybill)
            .Include(c => c.CurrentLocation)
            .FirstOrDefaultAsync(c => c.Id == carCardId && c.DeletedAt == null, ct);

        if (car == null)
        {
            return RoutingDecision.Error(carCardId, "Car card not found");
        }

        // Only BadOrder is rejected for a single car. The bulk method instead filters BadOrder and
        // Scrapped cars out of its query.
        if (car.Status == CarCardStatus.BadOrder)
        {
            return RoutingDecision.Error(carCardId, "Car is in bad order status and cannot be routed");
        }

        // Candidate destinations are limited to the car's own layout and organization, and to
        // active, non-deleted industries. DetermineRouting only picks from this list, so any other
        // industry is never returned.
        var industries = await _context.LayoutIndustries
            .Where(i => i.LayoutId == car.LayoutId
                && i.OrganizationId == car.OrganizationId
                && i.DeletedAt == null
                && i.IsActive)
            .ToListAsync(ct);

        return DetermineRouting(car, industries);
    }

    /// <summary>
    /// Finds all routable cars on a layout and determines where each should go.
    /// </summary>
    public async Task<List<RoutingDecision>> RouteAllCarsAsync(Guid layoutId, Guid organizationId, CancellationToken ct = default)
    {
        // Excluded cars get no RoutingDecision at all, rather than an Error decision, so the
        // result can be shorter than the layout's car list.
        var cars = await _context.CarCards
            .Include(c => c.CurrentWaybill)
            .Include(c => c.CurrentLocation)
            .Where(c => c.LayoutId == layoutId
                && c.OrganizationId == organizationId
                && c.DeletedAt == null
                && c.Status != CarCardStatus.BadOrder
                && c.Status != CarCardStatus.Scrapped)
            .ToListAsync(ct);

        // This list is loaded once and shared by every car's DetermineRouting, and no decision
        // changes the counts. An industry with capacity 3 holding 2 cars therefore stays eligible
        // for every car in the loop.
        var industries = await _context.LayoutIndustries
            .Where(i => i.LayoutId == layoutId
                && i.OrganizationId == organizationId
                && i.DeletedAt == null
                && i.IsActive)
            .ToListAsync(ct);

        var decisions = new List<RoutingDecision>();

        foreach (var car in cars)
        {
            var decision = DetermineRouting(car, industries);
            decisions.Add(decision);
        }

        // The two counts split on RoutingReason.NoAction, so they always add up to the number of
        // decisions.
        _logger.LogInformation(
            "Routed {Count} cars on layout {LayoutId}: {Routed} routed, {Held} held",
            cars.Count, layoutId,
            decisions.Count(d => d.Reason != RoutingReason.NoAction),
            decisions.Count(d => d.Reason == RoutingReason.NoAction));

        return decisions;
    }

    /// <summary>
    /// Moves a car to a new track, updating the car card and industry capacity.
    /// </summary>
    public async Task<MoveCarResult> MoveCarAsync(Guid carCardId, Guid destinationTrackId, CancellationToken ct = default)
    {
        var car = await _context.CarCards
            .FirstOrDefaultAsync(c => c.Id == carCardId && c.DeletedAt == null, ct);

        if (car == null)
        {
            return MoveCarResult.Error("Car card not found");
        }

        var destination = await _context.LayoutIndustries
            .FirstOrDefaultAsync(i => i.Id == destinationTrackId && i.DeletedAt == null, ct);

        if (destination == null)
        {
            return MoveCarResult.Error("Destination track not found");
        }

        // The check runs before anything is modified, so a full destination leaves the car and
        // both industries untouched. For example, capacity 4 with 4 cars present is rejected.
        if (destination.CurrentCarCount >= destination.SpotCapacity)
        {
            return MoveCarResult.Error($"Destination '{destination.Name}' is at capacity ({destination.CurrentCarCount}/{destination.SpotCapacity})");
        }

        // Update source industry
        if (car.CurrentLocationId.HasValue)
        {
            // If the source industry is missing or soft-deleted, no pickup is recorded and the
            // move still proceeds.
            var source = await _context.LayoutIndustries
                .FirstOrDefaultAsync(i => i.Id == car.CurrentLocationId.Value && i.DeletedAt == null, ct);
            source?.RecordCarPickup();
        }

        // Move car
        car.MoveTo(destinationTrackId, destination.Name);

        // Update destination industry
        destination.RecordCarDelivery();

        // The pickup, the car move and the delivery are all persisted by this single save. Every
        // earlier return happens before any change is made.
        await _context.SaveChangesAsync(ct);

        _logger.LogInformation("Moved car {ReportingMarks} to {Destination}",
            car.ReportingMarks, destination.Name);

        return new MoveCarResult
        {
            Success = true,
            CarCardId = carCardId,
            NewLocationName = destination.Name
        };
    }

    #region Private Routing Logic

    private RoutingDecision DetermineRouting(CarCard car, List<LayoutIndustry> industries)
    {
        // The step is null whenever the car has no waybill, so the later cases read it through
        // null-conditional access.
        var waybill = car.CurrentWaybill;
        var step = waybill?.CurrentStep;

        // Case 1: Car is loaded with active waybill → route to destination
        if (waybill != null && step?.IsLoaded == true)
        {
            // A destination on the step overrides the waybill-level destination. If the resolved
            // id is not among the active industries, routing falls through to the later cases
            // instead of failing.
            var destinationId = step.DestinationIndustryId ?? waybill.DestinationIndustryId;
            var destination = industries.FirstOrDefault(i => i.Id == destinationId);

            if (destination != null)
            {
                return new RoutingDecision
                {
                    Success = true,
                    CarCardId = car.Id,
                    ReportingMarks = car.ReportingMarks,
                    DestinationTrackId = destination.Id,
                    DestinationName = destination.Name,
                    Reason = RoutingReason.LoadedToDestination
                };
            }
        }

        // Case 2: Empty car → check if any industry needs it (traffic pattern)
        if (waybill != null && step != null && !step.IsLoaded)
        {
            // Find industries that could load this car type
            var loadingIndustry = FindProducerNeedingCarType(car.AarCarType, car.CurrentLocationId, industries);
            // An industry that can load the car is preferred over a yard. If neither is found, an
            // empty car falls through to the spotting case.
            if (loadingIndustry != null)
            {
                return new RoutingDecision
                {
                    Success = true,
                    CarCardId = car.Id,
                    ReportingMarks = car.ReportingMarks,
                    DestinationTrackId = loadingIndustry.Id,
                    DestinationName = loadingIndustry.Name,
                    Reason = RoutingReason.HeadingToLoadLocation
                };
            }

            // Otherwise move to nearest yard for staging
            var yard = FindNearestYard(industries, car.CurrentLocationId);
            if (yard != null)
            {
                return new RoutingDecision
                {
                    Success = true,
                    CarCardId = car.Id,
                    ReportingMarks = car.ReportingMarks,
                    DestinationTrackId = yard.Id,
                    DestinationName = yard.Name,
                    Reason = RoutingReason.StagingInYard
                };
            }
        }

        // Case 3: Needs spotting at its destination industry
        if (car.Status == CarCardStatus.NeedsSpotting && waybill != null)
        {
            // Unlike the first two cases, this one needs no current step. With a null step, the
            // waybill's own destination is used.
            var currentDestId = step?.DestinationIndustryId ?? waybill.DestinationIndustryId;
            var currentIndustry = industries.FirstOrDefault(i => i.Id == currentDestId);

            if (currentIndustry != null)
            {
                return new RoutingDecision
                {
                    Success = true,
                    CarCardId = car.Id,
                    ReportingMarks = car.ReportingMarks,
                    DestinationTrackId = currentIndustry.Id,
                    DestinationName = currentIndustry.Name,
                    Reason = RoutingReason.NeedsSpotAtIndustry
                };
            }
        }

        // Case 4: Nothing applies, hold in place
        return RoutingDecision.Hold(car.Id, car.ReportingMarks);
    }

    /// <summary>
    /// Candidates must not be the car's current location, must have a free spot, must list produced
    /// cargo, and must accept the car type. The least-occupied candidate wins: counts 2 and 0 pick
    /// the industry with 0, and ties keep list order. A null excludeLocationId excludes nothing.
    /// </summary>
    private static LayoutIndustry? FindProducerNeedingCarType(string aarCarType, Guid? excludeLocationId, List<LayoutIndustry> industries)
    {
        return industries
            .Where(i => i.Id != excludeLocationId
                && i.CurrentCarCount < i.SpotCapacity
                && !string.IsNullOrEmpty(i.ProducedCargoTypes)
                && IndustryAcceptsCarType(i, aarCarType))
            .OrderBy(i => i.CurrentCarCount)
            .FirstOrDefault();
    }

    private static bool IndustryAcceptsCarType(LayoutIndustry industry, string aarCarType)
    {
        // AcceptedCargoTypes is read as a JSON array of strings. Null or empty text, a null or
        // empty array, and malformed JSON all mean any car type is accepted. Otherwise the match
        // ignores case, so ["ab","CD"] accepts "AB".
        if (string.IsNullOrEmpty(industry.AcceptedCargoTypes))
        {
            return true;
        }

        try
        {
            var accepted = System.Text.Json.JsonSerializer.Deserialize<List<string>>(industry.AcceptedCargoTypes);
            if (accepted == null || accepted.Count == 0)
            {
                return true;
            }

            return accepted.Any(t => t.Equals(aarCarType, StringComparison.OrdinalIgnoreCase));
        }
        catch (System.Text.Json.JsonException)
        {
            return true;
        }
    }

    /// <summary>
    /// An industry qualifies when its IndustryType contains Yard, Staging or Team Track, ignoring
    /// case, it is not the current location, and it has a free spot. The choice is by lowest
    /// CurrentCarCount, since no distance is computed.
    /// </summary>
    private static LayoutIndustry? FindNearestYard(List<LayoutIndustry> industries, Guid? currentLocationId)
    {
        return industries
            .Where(i => i.Id != currentLocationId
                && i.CurrentCarCount < i.SpotCapacity
                && (i.IndustryType.Contains("Yard", StringComparison.OrdinalIgnoreCase)
                    || i.IndustryType.Contains("Staging", StringComparison.OrdinalIgnoreCase)
                    || i.IndustryType.Contains("Team Track", StringComparison.OrdinalIgnoreCase)))
            .OrderBy(i => i.CurrentCarCount)
            .FirstOrDefault();
    }

    #endregion
}
