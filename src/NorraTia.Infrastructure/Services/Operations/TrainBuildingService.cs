using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Operations;

/// <summary>
/// Service for building trains from available cars and generating switchlists.
/// Auto-assembles trains grouped into blocks by destination.
/// </summary>
public class TrainBuildingService : ITrainBuildingService
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<TrainBuildingService> _logger;

    // Default tractive effort per locomotive unit in pounds force (lbf)
    // 80,000 lbf is typical for a 3000hp diesel-electric locomotive
    private const int DefaultTractiveEffortPerUnit = 80000;

    // Fallback car weight (empty) in pounds when LightWeightLbs is not set on the car
    private const int DefaultCarWeightLbs = 60000;
    
    // Default maximum train length for model railroads
    private static readonly decimal DefaultMaxLengthFeet = 5000m;

    // Default average car length for tonnage estimation
    private static readonly decimal DefaultCarLengthFeet = 50m;
    
    // Grade factor for calculating required tractive effort (lb/ton)
    // Default value assumes moderate grade; adjust based on layout terrain
    private static readonly decimal DefaultGradeFactor = 1.5m;

    public TrainBuildingService(
        IApplicationDbContext context,
        ILogger<TrainBuildingService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Builds a train by selecting appropriate cars based on destinations and build mode.
    /// </summary>
    public async Task<TrainBuildResult> BuildTrainAsync(BuildTrainRequest request, CancellationToken ct = default)
    {
        var train = await _context.Trains
            .Include(t => t.Consist)
            .FirstOrDefaultAsync(t => 
                t.Id == request.TrainId && 
                t.LayoutId == request.LayoutId &&
                t.OrganizationId == request.OrganizationId &&
                t.DeletedAt == null, ct);

        if (train == null)
        {
            return TrainBuildResult.Error("Train not found or does not belong to the specified layout");
        }

        var result = TrainBuildResult.Ok();

        // Get all available cars for this layout (cars with waybills, not already in a train)
        var carCards = await _context.CarCards
            .Include(c => c.CurrentWaybill)
            .Include(c => c.CurrentLocation)
            .Where(c => 
                c.LayoutId == request.LayoutId &&
                c.OrganizationId == request.OrganizationId &&
                c.DeletedAt == null &&
                c.Status != CarCardStatus.Produced && // Exclude non-car objects (locos, cabooses, trucks)
                c.Status != CarCardStatus.Archived && // Exclude archived cars
                c.AssignedTrainSymbol == null
            )
            .ToListAsync(ct);

        // Get all industries for destination info
        var industries = await _context.LayoutIndustries
            .Where(i => 
                i.LayoutId == request.LayoutId &&
                i.OrganizationId == request.OrganizationId &&
                i.DeletedAt == null &&
                i.IsActive
            )
            .ToListAsync(ct);

        // Build car candidates with their waybill info
        var candidates = new List<CarCandidate>();

        foreach (var car in carCards)
        {
            // Cars with no waybill, or whose destination is not an active, undeleted industry in
            // this layout, are never considered.
            if (car.CurrentWaybill == null) continue;
            var waybill = car.CurrentWaybill;

            var destination = industries.FirstOrDefault(i => i.Id == waybill.DestinationIndustryId);
            if (destination == null) continue;

            candidates.Add(new CarCandidate
            {
                CarCard = car,
                Waybill = waybill,
                PickupLocationId = car.CurrentLocationId,
                PickupLocationName = car.CurrentLocation?.Name ?? car.CurrentLocationDescription ?? "Unknown",
                DestinationId = waybill.DestinationIndustryId,
                DestinationName = destination.Name,
                IsLoaded = waybill.CurrentStep?.IsLoaded ?? false,
                Priority = waybill.Priority
            });
        }

        if (candidates.Count == 0)
        {
            result.Warnings.Add("No cars available for this train");
            return result;
        }

        // Sort candidates by priority, then by last movement and creation time
        var sortedCandidates = ApplyBuildModeFilter(candidates, request.BuildMode)
            .OrderBy(c => c.Priority)
            .ThenBy(c => c.CarCard.LastMovedAt ?? DateTime.MinValue)
            .ThenBy(c => c.CarCard.CreatedAt)
            .ToList();

        // Build the train consist
        var maxLength = train.Length ?? DefaultMaxLengthFeet;
        decimal currentLength = 0;
        int totalWeight = 0;
        int position = 1;  // Sequential position counter
        
        // Group by destination corridor for efficient blocking
        var destinationGroups = new Dictionary<string, List<TrainBuildCarEntry>>();

        foreach (var candidate in sortedCandidates)
        {
            var carLength = candidate.CarCard.LengthFeet ?? DefaultCarLengthFeet;
            var carWeight = candidate.CarCard.LightWeightLbs ?? DefaultCarWeightLbs;
            
            // Add cargo weight if loaded
            if (candidate.IsLoaded && candidate.Waybill.WeightTons.HasValue)
            {
                // Waybill weight is in short tons, so 2000 lb each; 12.5 tons adds 25,000 lb. The
                // cast truncates toward zero, dropping any fractional pound.
                carWeight += (int)(candidate.Waybill.WeightTons.Value * 2000); // Convert tons to lbs
            }

            // Check if adding this car would exceed max length
            if (currentLength + carLength > maxLength)
            {
                result.Warnings.Add($"Train at capacity ({currentLength:F0}/{maxLength:F0} ft). Skipping {candidate.CarCard.ReportingMarks}");
                continue;
            }

            // Add car to train
            currentLength += carLength;
            totalWeight += carWeight;

            var entry = new TrainBuildCarEntry
            {
                CarCardId = candidate.CarCard.Id,
                ReportingMarks = candidate.CarCard.ReportingMarks,
                AarCarType = candidate.CarCard.AarCarType,
                Position = position++,
                DestinationBlock = candidate.DestinationName,
                IsLoaded = candidate.IsLoaded,
                PickupLocation = candidate.PickupLocationName,
                SetoutLocation = candidate.DestinationName,
                LengthFeet = carLength,
                WeightLbs = carWeight
            };

            // Group by destination
            if (!destinationGroups.ContainsKey(candidate.DestinationName))
            {
                destinationGroups[candidate.DestinationName] = new List<TrainBuildCarEntry>();
            }
            destinationGroups[candidate.DestinationName].Add(entry);
        }

        // Order destination groups by popularity (cars per destination)
        var orderedGroups = destinationGroups
            .OrderByDescending(g => g.Value.Count)
            .ToList();

        // Flatten groups into final car list (reset position counter)
        position = 1;
        foreach (var group in orderedGroups)
        {
            result.BlockOrder.Add(group.Key);
            foreach (var car in group.Value)
            {
                car.Position = position++;
                result.Cars.Add(car);
            }
        }

        // Totals cover only the cars accepted under the length limit, not the skipped ones.
        result.TotalLengthFeet = currentLength;
        result.TotalWeightLbs = totalWeight;
        result.TotalTonnage = totalWeight / 2000m; // Convert pounds to short tons

        // Assign cars to the train
        foreach (var car_entry in result.Cars)
        {
            // First cannot fail here because every entry was built from a car in carCards.
            var carCard = carCards.First(c => c.Id == car_entry.CarCardId);
            // Assignment is by train name, and the other methods find the train's cars by matching
            // AssignedTrainSymbol to that name, so renaming a train detaches its cars from those
            // lookups.
            carCard.AssignToTrain(train.Name);
        }

        // One save commits every car assignment together after all totals are computed; nothing is
        // written if the build returns early.
        await _context.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Built train {TrainName} with {CarCount} cars, {TotalLength:F0} ft, {TotalTons:F0} tons for layout {LayoutId}",
            train.Name, result.Cars.Count, currentLength, result.TotalTonnage, request.LayoutId);

        return result;
    }

    private class CarCandidate
    {
        public CarCard CarCard { get; set; } = null!;
        public Waybill Waybill { get; set; } = null!;
        public Guid? PickupLocationId { get; set; }
        public string PickupLocationName { get; set; } = string.Empty;
        public Guid DestinationId { get; set; }
        public string DestinationName { get; set; } = string.Empty;
        public bool IsLoaded { get; set; }
        public WaybillPriority Priority { get; set; }
    }

    /// <summary>
    /// Filters candidates according to the requested build mode.
    /// </summary>
    private static List<CarCandidate> ApplyBuildModeFilter(List<CarCandidate> candidates, BuildMode mode)
    {
        return mode switch
        {
            BuildMode.Manual => candidates,
            BuildMode.Priority => candidates
                .Where(c => c.Waybill.Status == WaybillStatus.Active || c.Waybill.Status == WaybillStatus.InTransit)
                .ToList(),
            _ => candidates
                .Where(c => c.Waybill.Status != WaybillStatus.Cancelled && c.Waybill.Status != WaybillStatus.Completed)
                .ToList()
        };
    }

    /// <summary>
    /// Calculates power requirements for a train based on tonnage and grade.
    /// </summary>
    public async Task<PowerRequirement> CalculatePowerAsync(Guid trainId, CancellationToken ct = default)
    {
        var train = await _context.Trains
            .FirstOrDefaultAsync(t => t.Id == trainId && t.DeletedAt == null, ct);

        if (train == null)
        {
            return PowerRequirement.Error("Train not found");
        }

        // Get cars in this train
        var cars = await _context.CarCards
            .Include(c => c.CurrentWaybill)
            .Where(c => 
                c.AssignedTrainSymbol == train.Name &&
                c.LayoutId == train.LayoutId &&
                c.OrganizationId == train.OrganizationId &&
                c.DeletedAt == null
            )
            .ToListAsync(ct);

        if (cars.Count == 0)
        {
            // An empty train still reports one unit as both minimum and recommended.
            return new PowerRequirement { Success = true, MinUnits = 1, RecommendedUnits = 1, TrailingTonnage = 0 };
        }

        // Calculate tonnage
        decimal trailingTonnage = 0;
        foreach (var car in cars)
        {
            var weight = car.LightWeightLbs ?? DefaultCarWeightLbs;
            if (car.CurrentWaybill?.CurrentStep?.IsLoaded == true && car.CurrentWaybill.WeightTons.HasValue)
            {
                weight += (int)(car.CurrentWaybill.WeightTons.Value * 2000);
            }
            // Dividing by 2000m keeps the fractional tons, unlike the integer pound totals.
            trailingTonnage += weight / 2000m;
        }

        // Calculate required tractive effort based on grade factor
        // Required TE (lbf) = tonnage × grade_factor × 2000 lbs/ton
        decimal requiredTractiveEffort = trailingTonnage * DefaultGradeFactor;
        
        // Calculate minimum units needed (round up)
        int minUnits = Math.Max(1, (int)Math.Ceiling(requiredTractiveEffort * 2000 / DefaultTractiveEffortPerUnit));
        
        // Calculate recommended units (25% buffer for safety, grades, and operational flexibility)
        int recommendedUnits = Math.Max(minUnits, (int)Math.Ceiling(minUnits * 1.25m));

        var powerReq = new PowerRequirement
        {
            Success = true,
            MinUnits = minUnits,
            RecommendedUnits = recommendedUnits,
            TrailingTonnage = trailingTonnage
        };

        // Add helper districts if needed (based on tonnage)
        if (trailingTonnage > 500)
        {
            // This is decided purely by trailing tonnage over 500; no route or grade data is
            // consulted.
            powerReq.HelperDistricts.Add("Mountain Grade");
        }

        _logger.LogInformation(
            "Calculated power for train {TrainId}: {Tonnage:F0} tons, min {MinUnits} units, recommended {RecUnits} units",
            trainId, trailingTonnage, minUnits, recommendedUnits);

        return powerReq;
    }

    /// <summary>
    /// Generates switchlists for a train at each stop along its route.
    /// </summary>
    public async Task<List<TrainSwitchlistDto>> GenerateSwitchlistsAsync(Guid trainId, CancellationToken ct = default)
    {
        var train = await _context.Trains
            .FirstOrDefaultAsync(t => t.Id == trainId && t.DeletedAt == null, ct);

        if (train == null)
        {
            return new List<TrainSwitchlistDto>();
        }

        // Get all cars assigned to this train
        var cars = await _context.CarCards
            .Include(c => c.CurrentWaybill)
            .Include(c => c.CurrentLocation)
            .Where(c => c.AssignedTrainSymbol == train.Name && c.LayoutId == train.LayoutId && c.OrganizationId == train.OrganizationId && c.DeletedAt == null)
            .ToListAsync(ct);

        if (cars.Count == 0)
        {
            return new List<TrainSwitchlistDto>();
        }

        // Get destination industries for switchlist sorting and track designation lookup
        var destinationIds = cars
            .Where(c => c.CurrentWaybill != null)
            .Select(c => c.CurrentWaybill!.DestinationIndustryId)
            .Distinct()
            .ToList();

        // Industries are looked up by id only, without a layout or active filter, so a destination
        // that was deactivated still resolves here.
        var industries = await _context.LayoutIndustries
            .Where(i => destinationIds.Contains(i.Id) && i.DeletedAt == null)
            .ToDictionaryAsync(i => i.Id, i => i, ct);

        // Group cars by pickup location (origin)
        var pickupGroups = cars
            .GroupBy(c => c.CurrentLocation?.Name ?? c.CurrentLocationDescription ?? "Unknown")
            .ToDictionary(g => g.Key, g => g.ToList());

        // Group cars by setout location (destination)
        var setoutGroups = cars
            .Where(c => c.CurrentWaybill != null)
            .GroupBy(c => industries.TryGetValue(c.CurrentWaybill!.DestinationIndustryId, out var ind) ? ind.Name : "Unknown")
            .ToDictionary(g => g.Key, g => g.ToList());

        // Build switchlist for each stop in sequence
        var switchlists = new List<TrainSwitchlistDto>();
        
        // Get all unique stops (origins and destinations)
        var allStops = pickupGroups.Keys.Union(setoutGroups.Keys).Distinct()
            .OrderBy(n => n)
            .ToList();

        // Sequence advances for every stop, including any later dropped for having no cars, so
        // numbers can have gaps.
        int sequence = 1;
        foreach (var stop in allStops)
        {
            var switchlist = new TrainSwitchlistDto
            {
                StopName = stop,
                StopSequence = sequence++
            };

            // Add cars to pick up at this location
            if (pickupGroups.TryGetValue(stop, out var pickups))
            {
                foreach (var car in pickups)
                {
                    switchlist.Pickups.Add(new SwitchlistCarDto
                    {
                        CarCardId = car.Id,
                        ReportingMarks = car.ReportingMarks,
                        AarCarType = car.AarCarType,
                        Cargo = car.CurrentWaybill?.Commodity ?? "Empty",
                        IsLoaded = car.CurrentWaybill?.CurrentStep?.IsLoaded ?? false,
                        TrackDesignation = car.CurrentLocation?.TrackDesignation ?? ""
                    });
                }
            }

            // Add cars to set out at this location (destination)
            if (setoutGroups.TryGetValue(stop, out var setouts))
            {
                foreach (var car in setouts)
                {
                    // A destination missing from the dictionary was already grouped under
                    // "Unknown", and its track designation falls back to an empty string.
                    var destInd = industries.TryGetValue(car.CurrentWaybill!.DestinationIndustryId, out var ind) ? ind : null;
                    switchlist.Setouts.Add(new SwitchlistCarDto
                    {
                        CarCardId = car.Id,
                        ReportingMarks = car.ReportingMarks,
                        AarCarType = car.AarCarType,
                        Cargo = car.CurrentWaybill?.Commodity ?? "Empty",
                        TrackDesignation = destInd?.TrackDesignation ?? "",
                        IsLoaded = car.CurrentWaybill?.CurrentStep?.IsLoaded ?? false
                    });
                }
            }

            // Only add switchlist if there are cars to move
            if (switchlist.Pickups.Count > 0 || switchlist.Setouts.Count > 0)
            {
                switchlists.Add(switchlist);
            }
        }

        _logger.LogInformation(
            "Generated {Count} switchlists for train {TrainId} with {CarCount} car movements",
            switchlists.Count, trainId, cars.Count);

        return switchlists;
    }
}
