/*
 * Builds the ordered car list and weight, length and tonnage totals for one train, scoped to the
 * current tenant and the query's layout. HandleAsync loads the train, then the car cards whose
 * assigned train symbol equals the train's name, then the train's consist rows, and the
 * destination industries named on those cards' waybills. Consist rows are matched to cards and
 * emitted in position order, and cards on the train with no matching row are appended after the
 * highest position. Any exception is logged and turned into a failed result instead of being
 * thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Operations;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Operations;

public class GetTrainConsistQueryHandler : IQueryHandler<GetTrainConsistQuery, GetTrainConsistResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetTrainConsistQueryHandler> _logger;
    /// <summary>
    /// Weight in pounds for a card with no light weight; any loaded waybill tonnage is added on top
    /// of it.
    /// </summary>
    private const int DefaultCarWeightLbs = 60000;
    /// <summary>
    /// Length in feet used for a card with no recorded length.
    /// </summary>
    private static readonly decimal DefaultCarLengthFeet = 50m;

    public GetTrainConsistQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetTrainConsistQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetTrainConsistResult> HandleAsync(
        GetTrainConsistQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // With no tenant, nothing is queried and a failed result is returned.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
                return new GetTrainConsistResult { Success = false, ErrorMessage = "Organization context not found" };

            // The train must match id, layout and tenant and must not be soft-deleted, or the
            // result is "Train not found".
            var train = await _context.Trains.FirstOrDefaultAsync(t =>
                t.Id == query.TrainId && t.LayoutId == query.LayoutId &&
                t.OrganizationId == tenantId.Value && t.DeletedAt == null, cancellationToken);

            if (train == null)
                return new GetTrainConsistResult { Success = false, ErrorMessage = "Train not found" };

            // Cars physically ON this train
            var carsOnTrain = await _context.CarCards
                .Include(c => c.CurrentWaybill)
                .Include(c => c.CurrentLocation)
                .Where(c => c.AssignedTrainSymbol == train.Name &&
                            c.LayoutId == query.LayoutId &&
                            c.OrganizationId == tenantId.Value &&
                            c.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // Sorted by Position so the first loop emits entries in consist order.
            var consists = await _context.TrainConsists
                .Where(tc => tc.TrainId == query.TrainId && tc.DeletedAt == null)
                .OrderBy(tc => tc.Position)
                .ToListAsync(cancellationToken);

            // Only waybilled cars contribute destination ids, and Distinct keeps each id once in
            // the Contains filter.
            var destinationIds = carsOnTrain
                .Where(c => c.CurrentWaybill != null)
                .Select(c => c.CurrentWaybill!.DestinationIndustryId)
                .Distinct()
                .ToList();

            var industries = await _context.LayoutIndustries
                .Where(i => destinationIds.Contains(i.Id) && i.DeletedAt == null)
                .ToDictionaryAsync(i => i.Id, i => i, cancellationToken);

            // ToDictionary throws on a duplicate key, so two cards sharing a rolling stock id send
            // control to the catch block and fail the whole query.
            var carByRollingStock = carsOnTrain
                .Where(c => c.RollingStockId.HasValue)
                .ToDictionary(c => c.RollingStockId!.Value, c => c);

            // Keyed by card id, as the fallback lookup when a consist row's id is not a rolling
            // stock id.
            var cardById = carsOnTrain.ToDictionary(c => c.Id, c => c);

            var result = new GetTrainConsistResult
            {
                Success = true,
                TrainName = train.Name,
            };

            decimal totalLength = 0;
            int totalWeight = 0;

            foreach (var tc in consists)
            {
                CarCard? car = null;
                // The row's RollingStockId is tried first as a rolling stock key, then as a card
                // id; a row matching neither is skipped and adds nothing to the totals.
                if (carByRollingStock.TryGetValue(tc.RollingStockId, out var byRs))
                    car = byRs;
                else if (cardById.TryGetValue(tc.RollingStockId, out var byCard))
                    car = byCard;

                if (car == null) continue;

                var waybill = car.CurrentWaybill;
                // A car counts as loaded only when its waybill's current step says so; a missing
                // waybill or step means empty.
                var isLoaded = waybill?.CurrentStep?.IsLoaded == true;
                // Stays "Yard" when there is no waybill or its destination industry was not
                // loaded, for example because it is soft-deleted.
                var destDescription = "Yard";
                if (waybill != null && industries.TryGetValue(waybill.DestinationIndustryId, out var ind))
                    destDescription = ind.Name;

                // Example: no light weight and a loaded waybill of 40 tons gives 60000 + 40 × 2000
                // = 140000 lbs; an empty car keeps only its light weight even if the waybill has
                // tonnage.
                var weight = car.LightWeightLbs ?? DefaultCarWeightLbs;
                if (isLoaded && waybill != null && waybill.WeightTons.HasValue)
                    weight += (int)(waybill.WeightTons.Value * 2000);

                var carLength = car.LengthFeet ?? DefaultCarLengthFeet;

                result.Cars.Add(new ConsistEntryDto
                {
                    CarCardId = car.Id,
                    ReportingMarks = car.ReportingMarks,
                    AarCarType = car.AarCarType,
                    CarTypeDescription = car.CarTypeDescription,
                    Position = tc.Position,
                    IsLocomotive = tc.IsLocomotive,
                    PickupLocation = car.CurrentLocation?.Name ?? car.CurrentLocationDescription ?? "Unknown",
                    DestinationBlock = destDescription,
                    DestinationLocation = destDescription,
                    IsLoaded = isLoaded,
                    IsHazmat = waybill?.IsHazmat ?? false,
                    Commodity = waybill?.Commodity ?? "Empty",
                    WeightLbs = weight,
                    LengthFeet = carLength,
                });

                totalLength += carLength;
                totalWeight += weight;
            }

            // Cards already placed from consist rows, so the second loop appends only the rest.
            var accountedCardIds = result.Cars.Select(c => c.CarCardId).ToHashSet();
            // Uses the highest position, not the count: if the placed positions are 1, 2 and 7,
            // leftover cards get 8, 9 and so on; with nothing placed they start at 1.
            int nextPosition = result.Cars.Count > 0
                ? result.Cars.Max(c => c.Position) + 1
                : 1;

            foreach (var car in carsOnTrain.Where(c => !accountedCardIds.Contains(c.Id)))
            {
                var waybill = car.CurrentWaybill;
                var isLoaded = waybill?.CurrentStep?.IsLoaded == true;
                var destDescription = "Yard";
                if (waybill != null && industries.TryGetValue(waybill.DestinationIndustryId, out var ind))
                    destDescription = ind.Name;

                var weight = car.LightWeightLbs ?? DefaultCarWeightLbs;
                if (isLoaded && waybill != null && waybill.WeightTons.HasValue)
                    weight += (int)(waybill.WeightTons.Value * 2000);

                var carLength = car.LengthFeet ?? DefaultCarLengthFeet;

                // Mirrors the first loop's entry, but IsLocomotive keeps its default because there
                // is no consist row for this car.
                result.Cars.Add(new ConsistEntryDto
                {
                    CarCardId = car.Id,
                    ReportingMarks = car.ReportingMarks,
                    AarCarType = car.AarCarType,
                    CarTypeDescription = car.CarTypeDescription,
                    Position = nextPosition++,
                    DestinationBlock = destDescription,
                    IsLoaded = isLoaded,
                    IsHazmat = waybill?.IsHazmat ?? false,
                    Commodity = waybill?.Commodity ?? "Empty",
                    WeightLbs = weight,
                    LengthFeet = carLength,
                    PickupLocation = car.CurrentLocation?.Name ?? car.CurrentLocationDescription ?? "Unknown",
                    DestinationLocation = destDescription,
                });

                totalLength += carLength;
                totalWeight += weight;
            }

            result.TotalLengthFeet = totalLength;
            result.TotalWeightLbs = totalWeight;
            // Converts pounds to short tons with decimal division, so 140000 lbs gives 70.
            result.TotalTonnage = totalWeight / 2000.0m;
            // The count includes the appended cards as well as the matched ones.
            result.TotalCars = result.Cars.Count;

            return result;
        }
        catch (Exception ex)
        {
            // The train id goes only to the log; the caller gets a generic message.
            _logger.LogError(ex, "Error querying train consist for {TrainId}", query.TrainId);
            return new GetTrainConsistResult { Success = false, ErrorMessage = "An error occurred while retrieving the train consist" };
        }
    }
}
