/*
 * Assembles a train from cars already on a layout: BuildTrainAsync loads the eligible unassigned
 * cars, sorts them by destination industry, drops cars that would break optional length and weight
 * limits, and moves hazardous cars away from the head and rear. It then stamps each kept car with
 * the train's name and records consist rows. The other public methods find a train's cars through
 * that same name match: OptimizeConsistAsync re-sorts and rewrites the consist, while
 * CalculateLocomotiveRequirementsAsync and ValidateConsistAsync total weight and length and
 * compare them with a horsepower-per-ton estimate. The private helpers share fixed defaults for a
 * car's missing length and light weight. Consist rows are soft-deleted and re-added through
 * PersistConsistAsync, which leaves saving to its callers.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Operations;

/// <summary>
/// Builds trains by reordering existing cars rather than creating new ones.
/// Sorts lineside cars by destination block, applies physical constraints, 
/// and calculates required locomotive horsepower.
/// </summary>
public class TrainBuilderAlgorithm : ITrainBuilderAlgorithm
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<TrainBuilderAlgorithm> _logger;
    
    /// <summary>
    /// Light weight in pounds used for any car whose LightWeightLbs is null; load weight is added
    /// on top only when the waybill's current step is loaded.
    /// </summary>
    private const int DefaultCarWeightLbs = 60000;
    /// <summary>
    /// Horsepower credited to one locomotive unit; required horsepower is divided by it and rounded
    /// up to get the minimum unit count.
    /// </summary>
    private const int AverageLocoHorsepower = 3000;
    /// <summary>
    /// Length used for any car with no LengthFeet, both in the limit check and in the totals; the
    /// caboose uses its own 35-foot default instead.
    /// </summary>
    private static readonly decimal DefaultCarLengthFeet = 50m;
    /// <summary>
    /// Horsepower needed per trailing ton before the grade factor is applied; for example 1000 tons
    /// at grade 1.0 needs 1500 hp.
    /// </summary>
    private static readonly decimal HpPerTonRatio = 1.5m;
    
    /// <summary>
    /// Type codes treated as cabooses, matched without regard to case. Cars of these types are kept
    /// out of the sorted body of a built train and can only be added as the single rear car;
    /// validation also uses the set to excuse a hazmat car at the rear.
    /// </summary>
    private static readonly HashSet<string> CabooseTypes = 
        new(StringComparer.OrdinalIgnoreCase) { "CA", "NE" };

    public TrainBuilderAlgorithm(
        IApplicationDbContext context,
        ILogger<TrainBuilderAlgorithm> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Steps run in a fixed order: load and check the train and layout, query eligible cars, sort,
    /// apply limits, apply hazmat moves, then build entries and totals from the resulting list.
    /// Each entry's position follows that final order, so reordering the three list steps changes
    /// both which cars are kept and where they sit. Any exception is logged and turned into a
    /// generic failure result instead of propagating.
    /// </summary>
    public async Task<Result<TrainBuildAlgorithmResult>> BuildTrainAsync(
        TrainBuildAlgorithmRequest request, 
        CancellationToken ct = default)
    {
        try
        {
            // The train must belong to the request's organization and must not be soft-deleted; a
            // train from another organization reads as not found.
            var train = await _context.Trains
                .FirstOrDefaultAsync(t => t.Id == request.TrainId 
                    && t.OrganizationId == request.OrganizationId 
                    && t.DeletedAt == null, ct);
            
            if (train == null)
                return Result<TrainBuildAlgorithmResult>.Failure("Train not found");

            // Only confirms that the layout exists for the organization; cars are then filtered by
            // the layout id taken from the request.
            var layout = await _context.Layouts
                .FirstOrDefaultAsync(l => l.Id == request.LayoutId 
                    && l.OrganizationId == request.OrganizationId 
                    && l.DeletedAt == null, ct);
            
            if (layout == null)
                return Result<TrainBuildAlgorithmResult>.Failure("Layout not found");

            // The name is the symbol written onto each chosen car and is the only link the other
            // methods use to find a train's cars, so a blank name cannot serve as that link.
            if (string.IsNullOrWhiteSpace(train.Name))
                return Result<TrainBuildAlgorithmResult>.Failure("Train must have a name/symbol");

            // Eligible cars are live, not bad-ordered or scrapped, on the requested layout, and
            // carry no train symbol yet, so a car assigned by an earlier build is never picked
            // again while that symbol remains.
            var carsQuery = _context.CarCards
                .Include(c => c.CurrentWaybill)
                .Include(c => c.CurrentLocation)
                .Where(c => c.LayoutId == request.LayoutId 
                    && c.OrganizationId == request.OrganizationId 
                    && c.DeletedAt == null
                    && c.Status != CarCardStatus.BadOrder
                    && c.Status != CarCardStatus.Scrapped
                    && string.IsNullOrEmpty(c.AssignedTrainSymbol));

            // With no origin given, cars anywhere on the layout are candidates.
            if (request.OriginLocationId.HasValue)
                carsQuery = carsQuery.Where(c => c.CurrentLocationId == request.OriginLocationId.Value);

            // Request type codes are uppercased first, so they match stored codes written in
            // uppercase; with an empty exclusion list no filter is added.
            if (request.ExcludedCarTypes.Count > 0)
            {
                var excluded = request.ExcludedCarTypes.Select(t => t.ToUpperInvariant()).ToList();
                carsQuery = carsQuery.Where(c => !excluded.Contains(c.AarCarType));
            }

            var availableCars = await carsQuery.ToListAsync(ct);
            
            // The list named cabooseCars holds the cars whose type is not in CabooseTypes and
            // forms the train body; possibleCabooses holds the caboose-type cars, of which at most
            // one is used.
            var cabooseCars = availableCars.Where(c => !CabooseTypes.Contains(c.AarCarType)).ToList();
            var possibleCabooses = availableCars.Where(c => CabooseTypes.Contains(c.AarCarType)).ToList();

            // Destination industries for all waybilled body cars are fetched in one query and
            // keyed by id; soft-deleted or missing industries are absent, so their cars get the
            // Yard block below and the unknown-destination key when sorted.
            var destinationIds = cabooseCars
                .Where(c => c.CurrentWaybill != null)
                .Select(c => c.CurrentWaybill!.DestinationIndustryId)
                .Distinct()
                .ToList();

            var destinationIndustries = await _context.LayoutIndustries
                .Where(i => destinationIds.Contains(i.Id) && i.DeletedAt == null)
                .ToDictionaryAsync(i => i.Id, i => i, ct);

            // Sorting comes first so the limits work in block order: cars earlier in the sort
            // claim length and weight before later ones.
            var sortedCars = SortCarsByDestinationBlock(cabooseCars, destinationIndustries);
            var constrainedCars = ApplyPhysicalConstraints(
                sortedCars, 
                request.MaxLengthFeet, 
                request.MaxWeightLbs, 
                out var constraintWarnings);
            // Hazmat moves run after the limits, so they only reorder cars already kept and never
            // change the totals or which cars are in the train.
            var safeCars = ApplyHazmatRules(constrainedCars, out var hazmatWarnings);

            var result = new TrainBuildAlgorithmResult();
            // Positions are 1-based and follow the final list order; the caboose, if added, takes
            // the next number after the last body car.
            int position = 1;
            // Blocks are recorded in order of first appearance. A hazmat swap can move a car out
            // of its block, but each block name is still listed once, where it first occurs.
            var blockOrder = new List<string>();
            decimal totalLength = 0;
            int totalWeight = 0;

            foreach (var car in safeCars)
            {
                var waybill = car.CurrentWaybill;
                // A car counts as loaded only when its waybill's current step says so; no waybill
                // or no current step means empty.
                bool isLoaded = waybill?.CurrentStep?.IsLoaded ?? false;
                
                // Cars without a waybill, or whose destination industry was not loaded, fall into
                // the Yard block.
                string destinationBlock = "Yard";
                if (waybill != null && destinationIndustries.TryGetValue(waybill.DestinationIndustryId, out var dest))
                {
                    destinationBlock = dest.Name;
                }

                // Weight is light weight (or 60,000 lb) plus waybill tons times 2000 when loaded;
                // for example 30 tons loaded on a 50,000 lb car gives 110,000 lb.
                int carWeight = CalculateCarWeight(car, waybill);
                decimal carLength = car.LengthFeet ?? DefaultCarLengthFeet;

                result.Cars.Add(new ConsistEntry
                {
                    CarCardId = car.Id,
                    ReportingMarks = car.ReportingMarks,
                    AarCarType = car.AarCarType,
                    CarTypeDescription = car.CarTypeDescription,
                    Position = position++,
                    DestinationBlock = destinationBlock,
                    IsLoaded = isLoaded,
                    IsHazmat = waybill?.IsHazmat ?? false,
                    LengthFeet = carLength,
                    WeightLbs = carWeight,
                    Commodity = waybill?.Commodity ?? "Empty",
                    PickupLocation = car.CurrentLocation?.Name ?? car.CurrentLocationDescription ?? "Unknown",
                    DestinationLocation = destinationBlock
                });

                if (!blockOrder.Contains(destinationBlock))
                    blockOrder.Add(destinationBlock);

                // Totals accumulate per kept car; the car is then stamped with the train name, a
                // tracked change written by the SaveChangesAsync call near the end of this method.
                totalLength += carLength;
                totalWeight += carWeight;

                // Assign to train
                car.AssignToTrain(train.Name);
            }

            // Append caboose as last position if requested
            if (request.IncludeCaboose && possibleCabooses.Count > 0)
            {
                // The first caboose-type car in query order is used; the query sets no ordering,
                // so which one is chosen when several exist is not fixed. The others stay
                // unassigned.
                var caboose = possibleCabooses.First();
                // A caboose with no recorded length counts 35 ft and with no light weight 40,000
                // lb, and no load is ever added. It joins after the limits were applied, so its
                // length and weight are not checked against MaxLengthFeet or MaxWeightLbs.
                decimal cabooseLength = caboose.LengthFeet ?? 35m;
                int cabooseWeight = caboose.LightWeightLbs ?? 40000;
                
                result.Cars.Add(new ConsistEntry
                {
                    CarCardId = caboose.Id,
                    ReportingMarks = caboose.ReportingMarks,
                    AarCarType = caboose.AarCarType,
                    CarTypeDescription = caboose.CarTypeDescription,
                    Position = position++,
                    DestinationBlock = "End",
                    IsCaboose = true,
                    LengthFeet = cabooseLength,
                    WeightLbs = cabooseWeight,
                    Commodity = "Caboose",
                    PickupLocation = caboose.CurrentLocation?.Name ?? "Yard",
                    DestinationLocation = "End"
                });
                totalLength += cabooseLength;
                totalWeight += cabooseWeight;
                caboose.AssignToTrain(train.Name);
            }
            else if (request.IncludeCaboose && possibleCabooses.Count == 0)
            {
                // This warning is added before the limit and hazmat warnings, so it comes first in
                // the list.
                result.Warnings.Add("Caboose requested but no caboose cars available");
            }

            // Flag last car as "Fred" (FRED = flashing rear-end device)
            if (request.RequireFred && result.Cars.Count > 0)
            {
                // The flag goes on the last entry only when that entry is not a caboose, so when a
                // caboose was appended no entry gets the FRED flag.
                var lastCar = result.Cars[result.Cars.Count - 1];
                if (!lastCar.IsCaboose)
                {
                    lastCar.HasFred = true;
                }
            }

            // Tonnage uses 2000 lb per ton; for example 320,000 lb gives 160 tons, and the totals
            // include the caboose. Consist rows are then staged by PersistConsistAsync and saved
            // together with the car assignments by the single SaveChangesAsync call that follows.
            result.TotalLengthFeet = totalLength;
            result.TotalWeightLbs = totalWeight;
            result.TotalTonnage = totalWeight / 2000m;
            result.BlockOrder = blockOrder;
            result.Warnings.AddRange(constraintWarnings);
            result.Warnings.AddRange(hazmatWarnings);

            // Calculate locomotive requirements
            result.LocomotiveRequirements = CalculateLocomotiveRequirementsFromTonnage(
                result.TotalTonnage, request.GradeFactor);

            // Persist TrainConsist entries
            await PersistConsistAsync(train.Id, result.Cars, ct);
            // Save car updates
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "TrainBuilderAlgorithm built train {TrainName}: {CarCount} cars, {Length:F0} ft, {Tonnage:F1} tons",
                train.Name, result.Cars.Count, result.TotalLengthFeet, result.TotalTonnage);

            return Result<TrainBuildAlgorithmResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in BuildTrainAsync for train {TrainId}", request.TrainId);
            return Result<TrainBuildAlgorithmResult>.Failure("An error occurred while building the train");
        }
    }

    /// <summary>
    /// Re-sorts the cars already carrying the train's name by destination block and rewrites the
    /// car rows of its consist. It applies no length, weight or hazmat rules, sets no FRED flag and
    /// computes no locomotive requirements, and caboose-type cars are sorted among the body rather
    /// than placed last.
    /// </summary>
    public async Task<Result<TrainBuildAlgorithmResult>> OptimizeConsistAsync(
        Guid trainId, 
        Guid organizationId, 
        CancellationToken ct = default)
    {
        try
        {
            var train = await _context.Trains
                .FirstOrDefaultAsync(t => t.Id == trainId 
                    && t.OrganizationId == organizationId 
                    && t.DeletedAt == null, ct);
            
            if (train == null)
                return Result<TrainBuildAlgorithmResult>.Failure("Train not found");

            // Remove existing consist entries
            var existingConsist = await _context.TrainConsists
                .Include(tc => tc.RollingStock)
                .Where(tc => tc.TrainId == trainId && tc.DeletedAt == null)
                .OrderBy(tc => tc.Position)
                .ToListAsync(ct);

            // A train with no live consist rows is rejected before anything is changed, even if
            // cars carry its symbol.
            if (existingConsist.Count == 0)
                return Result<TrainBuildAlgorithmResult>.Failure("Train has no consist entries");
            
            foreach (var entry in existingConsist)
            {
                // Existing car rows are marked deleted here, and PersistConsistAsync marks the current
                // car rows again before it adds the reordered ones. Locomotive rows are kept.
                if (entry.IsLocomotive) continue;
                entry.DeletedAt = DateTime.UtcNow;
            }

            // Get assigned cars
            var cars = await _context.CarCards
                .Include(c => c.CurrentWaybill)
                .Include(c => c.CurrentLocation)
                .Where(c => c.AssignedTrainSymbol == train.Name 
                    && c.LayoutId == train.LayoutId 
                    && c.OrganizationId == organizationId
                    && c.DeletedAt == null)
                .ToListAsync(ct);

            // The cars were found by matching AssignedTrainSymbol to the train's current name
            // within its layout and organization; their destination industries are then loaded in
            // one query as in BuildTrainAsync.
            var destinationIds = cars
                .Where(c => c.CurrentWaybill != null)
                .Select(c => c.CurrentWaybill!.DestinationIndustryId)
                .Distinct()
                .ToList();

            var destinationIndustries = await _context.LayoutIndustries
                .Where(i => destinationIds.Contains(i.Id) && i.DeletedAt == null)
                .ToDictionaryAsync(i => i.Id, i => i, ct);

            var sortedCars = SortCarsByDestinationBlock(cars, destinationIndustries);

            var result = new TrainBuildAlgorithmResult();
            int position = 1;
            var blockOrder = new List<string>();
            decimal totalLength = 0;
            int totalWeight = 0;

            foreach (var car in sortedCars)
            {
                var waybill = car.CurrentWaybill;
                bool isLoaded = waybill?.CurrentStep?.IsLoaded ?? false;
                // Same block rule as BuildTrainAsync: the industry name when found, otherwise
                // Yard.
                string destinationBlock = waybill != null 
                    && destinationIndustries.TryGetValue(waybill.DestinationIndustryId, out var dest)
                    ? dest.Name : "Yard";

                int carWeight = CalculateCarWeight(car, waybill);
                decimal carLength = car.LengthFeet ?? DefaultCarLengthFeet;

                // IsCaboose is set from the type here because caboose-type cars are part of the
                // sorted list in this method.
                result.Cars.Add(new ConsistEntry
                {
                    CarCardId = car.Id,
                    ReportingMarks = car.ReportingMarks,
                    AarCarType = car.AarCarType,
                    CarTypeDescription = car.CarTypeDescription,
                    Position = position++,
                    DestinationBlock = destinationBlock,
                    IsLoaded = isLoaded,
                    IsHazmat = waybill?.IsHazmat ?? false,
                    IsCaboose = CabooseTypes.Contains(car.AarCarType),
                    LengthFeet = carLength,
                    WeightLbs = carWeight,
                    Commodity = waybill?.Commodity ?? "Empty",
                    PickupLocation = car.CurrentLocation?.Name ?? car.CurrentLocationDescription ?? "Unknown",
                    DestinationLocation = destinationBlock
                });

                if (!blockOrder.Contains(destinationBlock))
                    blockOrder.Add(destinationBlock);

                totalLength += carLength;
                totalWeight += carWeight;
            }

            result.TotalLengthFeet = totalLength;
            result.TotalWeightLbs = totalWeight;
            result.TotalTonnage = totalWeight / 2000m;
            result.BlockOrder = blockOrder;
            // Persist new TrainConsist entries
            await PersistConsistAsync(train.Id, result.Cars, ct);
            // Saves the soft-deleted old rows and the new rows in one call; car assignments are
            // not changed by this method.
            await _context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "OptimizeConsist completed for train {TrainName}: {CarCount} cars reordered into {Blocks} blocks",
                train.Name, result.Cars.Count, blockOrder.Count);

            return Result<TrainBuildAlgorithmResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OptimizeConsistAsync for train {TrainId}", trainId);
            return Result<TrainBuildAlgorithmResult>.Failure("An error occurred while optimizing the consist");
        }
    }

    /// <summary>
    /// Weight comes from every car carrying the train's name, caboose types included, and the grade
    /// factor is fixed at 1.0, so the result can differ from what BuildTrainAsync returned when
    /// another grade factor was requested.
    /// </summary>
    public async Task<Result<LocomotiveRequirements>> CalculateLocomotiveRequirementsAsync(
        Guid trainId, 
        Guid organizationId, 
        CancellationToken ct = default)
    {
        try
        {
            var train = await _context.Trains
                .FirstOrDefaultAsync(t => t.Id == trainId 
                    && t.OrganizationId == organizationId 
                    && t.DeletedAt == null, ct);
            
            if (train == null)
                return Result<LocomotiveRequirements>.Failure("Train not found");

            var cars = await _context.CarCards
                .Include(c => c.CurrentWaybill)
                .Where(c => c.AssignedTrainSymbol == train.Name 
                    && c.LayoutId == train.LayoutId 
                    && c.OrganizationId == organizationId
                    && c.DeletedAt == null)
                .ToListAsync(ct);

            int totalWeightLbs = 0;

            foreach (var car in cars)
            {
                totalWeightLbs += CalculateCarWeight(car, car.CurrentWaybill);
            }

            // For example 3 cars at 160,000 lb each give 480,000 lb, 240 tons, 360 hp at grade
            // 1.0, and a minimum of one unit.
            decimal tonnage = totalWeightLbs / 2000m;
            const decimal gradeFactor = 1.0m;
            
            var requirements = CalculateLocomotiveRequirementsFromTonnage(tonnage, gradeFactor);

            return Result<LocomotiveRequirements>.Success(requirements);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error calculating locomotive requirements for train {TrainId}", trainId);
            return Result<LocomotiveRequirements>.Failure("An error occurred calculating locomotive requirements");
        }
    }

    /// <summary>
    /// Locomotive count comes from the live consist rows, but car count, weight and length come
    /// from the cars carrying the train's name, so the two sources can disagree. Only entries in
    /// Errors make the result invalid; warnings do not.
    /// </summary>
    public async Task<Result<ConsistValidationResult>> ValidateConsistAsync(
        Guid trainId, 
        Guid organizationId, 
        CancellationToken ct = default)
    {
        try
        {
            var train = await _context.Trains
                .FirstOrDefaultAsync(t => t.Id == trainId 
                    && t.OrganizationId == organizationId 
                    && t.DeletedAt == null, ct);
            
            if (train == null)
                return Result<ConsistValidationResult>.Failure("Train not found");

            var consist = await _context.TrainConsists
                .Where(tc => tc.TrainId == trainId && tc.DeletedAt == null)
                .ToListAsync(ct);

            var cars = await _context.CarCards
                .Include(c => c.CurrentWaybill)
                .Where(c => c.AssignedTrainSymbol == train.Name 
                    && c.LayoutId == train.LayoutId 
                    && c.OrganizationId == organizationId
                    && c.DeletedAt == null)
                .ToListAsync(ct);

            var validation = new ConsistValidationResult
            {
                TotalCars = cars.Count,
                LocomotiveCount = consist.Count(c => c.IsLocomotive)
            };

            int totalWeight = 0;
            decimal totalLength = 0;

            foreach (var car in cars)
            {
                int carWeight = CalculateCarWeight(car, car.CurrentWaybill);
                decimal carLength = car.LengthFeet ?? DefaultCarLengthFeet;

                totalWeight += carWeight;
                totalLength += carLength;
            }

            validation.TotalWeightLbs = totalWeight;
            validation.TotalLengthFeet = totalLength;

            // No locomotive rows is an error; since the minimum unit count is at least 1, this
            // case also raises the shortfall warning below.
            if (validation.LocomotiveCount == 0)
            {
                validation.Errors.Add("Train has no locomotives assigned");
            }

            // Hazmat placement check
            var orderedCars = cars.OrderBy(c => 
                consist.FirstOrDefault(e => e.RollingStockId == c.RollingStockId)?.Position ?? int.MaxValue).ToList();

            // Cars are ordered by the Position of the consist row with the same RollingStockId,
            // and a car with no matching row sorts last at int.MaxValue. With fewer than two cars
            // the placement checks are skipped.
            if (orderedCars.Count >= 2)
            {
                var firstCar = orderedCars.First();
                // A hazmat first car is an error and makes the consist invalid.
                if (firstCar.CurrentWaybill?.IsHazmat ?? false)
                {
                    validation.Errors.Add($"Hazmat car {firstCar.ReportingMarks} is adjacent to locomotive — violates FRA placement rules");
                }

                var lastCar = orderedCars.Last();
                // A hazmat last car is only a warning, and none is given when that car has a
                // caboose type.
                if ((lastCar.CurrentWaybill?.IsHazmat ?? false) && !CabooseTypes.Contains(lastCar.AarCarType))
                {
                    validation.Warnings.Add($"Hazmat car {lastCar.ReportingMarks} is at the rear of the train — review placement");
                }
            }

            // The grade factor is fixed at 1.0, as in CalculateLocomotiveRequirementsAsync.
            decimal tonnage = totalWeight / 2000m;
            var requirements = CalculateLocomotiveRequirementsFromTonnage(tonnage, 1.0m);
            
            // A shortfall against the minimum is reported as a warning and does not affect
            // IsValid.
            if (validation.LocomotiveCount < requirements.MinimumUnits)
            {
                validation.Warnings.Add(
                    $"Train has {validation.LocomotiveCount} locomotive(s) but {requirements.MinimumUnits} are required for {tonnage:F0} tons");
            }

            validation.IsValid = validation.Errors.Count == 0;

            return Result<ConsistValidationResult>.Success(validation);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating consist for train {TrainId}", trainId);
            return Result<ConsistValidationResult>.Failure("An error occurred validating the consist");
        }
    }

    /// <summary>
    /// Orders cars by the name of their destination industry, then by reporting marks within a
    /// block. A waybilled car whose industry is not in the dictionary gets the key ZZZZ_Unknown and
    /// a car without a waybill gets ZZZZ_NoWaybill, so each kind groups together and the no-waybill
    /// group sorts before the unknown one. A new list is returned; the input is not reordered.
    /// </summary>
    private static List<CarCard> SortCarsByDestinationBlock(
        List<CarCard> cars, 
        Dictionary<Guid, LayoutIndustry> industries)
    {
        return cars
            .OrderBy(c => c.CurrentWaybill != null 
                ? industries.TryGetValue(c.CurrentWaybill.DestinationIndustryId, out var i) ? i.Name : "ZZZZ_Unknown" 
                : "ZZZZ_NoWaybill")
            .ThenBy(c => c.ReportingMarks)
            .ToList();
    }

    /// <summary>
    /// Walks the sorted cars once and keeps each car whose length and weight still fit; a car that
    /// does not fit is skipped and the walk continues, so a shorter or lighter car later on can
    /// still be taken. For example, with a 120 ft limit and cars of 50, 50, 50 and 20 ft, the first
    /// two are kept, the third is skipped at 150 ft, and the fourth is kept at exactly 120 ft,
    /// because only totals above the limit are refused.
    /// </summary>
    private static List<CarCard> ApplyPhysicalConstraints(
        List<CarCard> sortedCars, 
        decimal? maxLengthFeet, 
        int? maxWeightLbs,
        out List<string> warnings)
    {
        warnings = new List<string>();
        
        // With neither limit set the input list itself is returned and no warning is produced.
        if (!maxLengthFeet.HasValue && !maxWeightLbs.HasValue)
        {
            return sortedCars;
        }

        var resultCars = new List<CarCard>();
        decimal currentLength = 0;
        int currentWeight = 0;
        int skipped = 0;

        foreach (var car in sortedCars)
        {
            decimal carLength = car.LengthFeet ?? DefaultCarLengthFeet;
            // Weight is figured as in CalculateCarWeight: light weight or the default, plus loaded
            // waybill tons times 2000.
            int carWeight = car.LightWeightLbs ?? DefaultCarWeightLbs;

            if (car.CurrentWaybill?.WeightTons != null && (car.CurrentWaybill.CurrentStep?.IsLoaded ?? false))
            {
                carWeight += (int)(car.CurrentWaybill.WeightTons.Value * 2000m);
            }

            // A limit that is not set never rejects a car; a limit of zero or less rejects every
            // car of positive length or weight.
            bool wouldExceedLength = maxLengthFeet.HasValue && (currentLength + carLength) > maxLengthFeet.Value;
            bool wouldExceedWeight = maxWeightLbs.HasValue && (currentWeight + carWeight) > maxWeightLbs.Value;

            if (wouldExceedLength || wouldExceedWeight)
            {
                skipped++;
                continue;
            }

            resultCars.Add(car);
            currentLength += carLength;
            currentWeight += carWeight;
        }

        // Only the count of skipped cars is reported, not which ones.
        if (skipped > 0)
        {
            warnings.Add($"{skipped} car(s) excluded due to train length/weight limits");
        }

        return resultCars;
    }

    /// <summary>
    /// Works on a copy of the list and makes at most two swaps: one to move a hazmat car off the
    /// head end and one to move a hazmat car off the rear. Lists of two or fewer cars, and lists
    /// with no hazmat car, are returned unchanged.
    /// </summary>
    private static List<CarCard> ApplyHazmatRules(List<CarCard> cars, out List<string> warnings)
    {
        warnings = new List<string>();
        
        if (cars.Count <= 2)
            return cars;

        var hazmatCars = cars.Where(c => c.CurrentWaybill?.IsHazmat ?? false).ToList();
        
        if (hazmatCars.Count == 0)
            return cars;

        var safeCars = new List<CarCard>(cars);
        
        // Ensure hazmat not directly behind locomotive
        if (safeCars.Count > 0)
        {
            // If first car is hazmat, swap it with first non-hazmat
            if (safeCars[0].CurrentWaybill?.IsHazmat ?? false)
            {
                // Searches from index 1 for the first car whose waybill is missing or not hazmat;
                // FindIndex gives -1 when all remaining cars are hazmat, and then nothing moves.
                // For example [H, H, A, B] finds index 2 and becomes [A, H, H, B].
                int nonHazmatIndex = safeCars.FindIndex(1, c => c.CurrentWaybill?.IsHazmat != true);
                if (nonHazmatIndex > 0)
                {
                    (safeCars[0], safeCars[nonHazmatIndex]) = (safeCars[nonHazmatIndex], safeCars[0]);
                    // After the swap the hazmat car sits at nonHazmatIndex, so that is the car
                    // named in the warning.
                    warnings.Add($"Hazmat car {safeCars[nonHazmatIndex].ReportingMarks} moved from head end for safety");
                }
            }
        }

        if (safeCars.Count > 1)
        {
            // Ensure hazmat not at the rear of the train
            if (safeCars[safeCars.Count - 1].CurrentWaybill?.IsHazmat ?? false)
            {
                int nonHazmatIndex = -1;
                // Scans backward from the second-to-last car for the nearest non-hazmat car; for
                // example [A, B, H] finds index 1 and becomes [A, H, B].
                for (int i = safeCars.Count - 2; i >= 0; i--)
                {
                    if (safeCars[i].CurrentWaybill?.IsHazmat != true)
                    {
                        nonHazmatIndex = i;
                        break;
                    }
                }
                
                // When every other car is hazmat the index stays -1 and the rear car is left in
                // place.
                if (nonHazmatIndex >= 0)
                {
                    (safeCars[safeCars.Count - 1], safeCars[nonHazmatIndex]) = (safeCars[nonHazmatIndex], safeCars[safeCars.Count - 1]);
                    warnings.Add($"Hazmat car moved from rear end for safety");
                }
            }
        }

        return safeCars;
    }

    /// <summary>
    /// Light weight or 60,000 lb, plus waybill tons times 2000 only when the waybill's current step
    /// is loaded; an empty or unwaybilled car weighs its light weight. The int cast drops any
    /// fraction of a pound.
    /// </summary>
    private static int CalculateCarWeight(CarCard car, Waybill? waybill)
    {
        int weight = car.LightWeightLbs ?? DefaultCarWeightLbs;
        if (waybill != null && waybill.CurrentStep?.IsLoaded == true && waybill.WeightTons != null)
        {
            weight += (int)(waybill.WeightTons.Value * 2000m);
        }
        return weight;
    }

    /// <summary>
    /// Required horsepower is tonnage times grade factor times 1.5; the minimum unit count is that
    /// divided by 3000 and rounded up, never below 1, and the recommended count is one more. For
    /// example 5000 tons at grade 1.5 needs 11,250 hp, or 3.75 units, so 4 minimum and 5
    /// recommended; zero tonnage still gives 1 and 2.
    /// </summary>
    private static LocomotiveRequirements CalculateLocomotiveRequirementsFromTonnage(decimal tonnage, decimal gradeFactor)
    {
        decimal requiredHp = tonnage * gradeFactor * HpPerTonRatio;
        int minimumUnits = (int)Math.Ceiling((double)(requiredHp / AverageLocoHorsepower));
        
        if (minimumUnits < 1) minimumUnits = 1;
        int recommendedUnits = minimumUnits + 1;

        return new LocomotiveRequirements
        {
            TrailingTonnage = tonnage,
            RequiredHorsepower = requiredHp,
            MinimumUnits = minimumUnits,
            RecommendedUnits = recommendedUnits,
            GradeFactor = gradeFactor,
            AverageLocoHorsepower = AverageLocoHorsepower
        };
    }

    /// <summary>
    /// Soft-deletes every live non-locomotive consist row for the train and then adds one row per entry, with
    /// positions taken from the entries. Nothing is saved here. The caller must call
    /// SaveChangesAsync.
    /// </summary>
    private async Task PersistConsistAsync(
        Guid trainId, 
        List<ConsistEntry> entries, 
        CancellationToken ct)
    {
        var existingConsist = await _context.TrainConsists
            .Where(tc => tc.TrainId == trainId && tc.DeletedAt == null)
            .ToListAsync(ct);
        
        foreach (var entry in existingConsist)
        {
            if (entry.IsLocomotive) continue;
            entry.DeletedAt = DateTime.UtcNow;
        }

        // Rolling stock ids for all entries are fetched in one query, keyed by car card id.
        var carCardIds = entries.Select(e => e.CarCardId).ToList();
        var carCardRollingStockIds = await _context.CarCards
            .Where(c => carCardIds.Contains(c.Id))
            .Select(c => new { c.Id, c.RollingStockId })
            .ToDictionaryAsync(c => c.Id, c => c.RollingStockId, ct);

        foreach (var entry in entries)
        {
            // When a card has no rolling stock id, or was not found, the car card id itself is
            // stored as the rolling stock id.
            var rollingStockId = carCardRollingStockIds.GetValueOrDefault(entry.CarCardId) ?? entry.CarCardId;
            var consistEntry = TrainConsist.Create(
                trainId, 
                rollingStockId, 
                entry.Position, 
                entry.IsLocomotive);
            
            // Rows are only added to the context here; they reach the database when the caller
            // saves.
            await _context.TrainConsists.AddAsync(consistEntry, ct);
        }
    }
}
