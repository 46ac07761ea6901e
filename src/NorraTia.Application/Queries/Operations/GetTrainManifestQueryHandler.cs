/*
 * Builds a train's manifest by looking up the train inside the current organization and the given
 * layout. It then loads every undeleted car whose assigned train symbol equals the train's name
 * and fetches all their waybill destination industries in one query. Each car becomes a numbered
 * row with weight and length defaults applied, and the rows feed the weight, length and block
 * totals. Locomotive power is requested last. A missing tenant, a missing train or any thrown
 * exception becomes a failed result rather than an exception to the caller.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Queries.Operations;

/// <summary>
/// Retrieves the manifest of a built train, ordered by position.
/// Shows each car with its origin, destination block, and loaded status.
/// </summary>
public class GetTrainManifestQueryHandler : IQueryHandler<GetTrainManifestQuery, GetTrainManifestResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITrainBuildingService _trainBuildingService;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetTrainManifestQueryHandler> _logger;

    /// <summary>
    /// Used when a car has no recorded light weight; an unknown weight still counts toward the
    /// train total instead of adding zero.
    /// </summary>
    private const int DefaultCarWeightLbs = 60000;
    /// <summary>
    /// Stands in for a missing car length so TotalLengthFeet never skips a car.
    /// </summary>
    private const decimal DefaultCarLengthFeet = 50.0m;

    public GetTrainManifestQueryHandler(
        IApplicationDbContext context,
        ITrainBuildingService trainBuildingService,
        ITenantService tenantService,
        ILogger<GetTrainManifestQueryHandler> logger)
    {
        _context = context;
        _trainBuildingService = trainBuildingService;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetTrainManifestResult> HandleAsync(GetTrainManifestQuery query, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // With no organization in scope no database query runs, because every filter below
            // depends on the tenant id.
            if (!tenantId.HasValue)
            {
                return new GetTrainManifestResult 
                { 
                    Success = false, 
                    ErrorMessage = "Organization context not found" 
                };
            }

            // Get train
            var train = await _context.Trains
                .FirstOrDefaultAsync(t => t.Id == query.TrainId && 
                    t.LayoutId == query.LayoutId && 
                    t.OrganizationId == tenantId.Value &&
                    t.DeletedAt == null, cancellationToken);

            // A train in another layout or organization, or a soft-deleted one, lands here the
            // same way as an unknown id.
            if (train == null)
            {
                return new GetTrainManifestResult 
                { 
                    Success = false, 
                    ErrorMessage = "Train not found" 
                };
            }

            // Get all cars assigned to this train
            var cars = await _context.CarCards
                .Include(c => c.CurrentWaybill)
                .Include(c => c.CurrentLocation)
                .Where(c => c.AssignedTrainSymbol == train.Name && 
                    c.LayoutId == query.LayoutId && 
                    c.OrganizationId == tenantId.Value &&
                    c.DeletedAt == null)
                .OrderBy(c => c.CreatedAt)
                .ToListAsync(cancellationToken);

            // Preload destination industries in a single query
            var destinationIds = cars
                .Where(c => c.CurrentWaybill != null)
                .Select(c => c.CurrentWaybill!.DestinationIndustryId)
                .Distinct()
                .ToList();

            // Turns the distinct ids gathered in memory into a single lookup. When no car has a
            // waybill, the list is empty and so is the dictionary. Soft-deleted industries are
            // left out, so their cars fall back to "Unknown" below.
            var destinations = await _context.LayoutIndustries
                .Where(i => destinationIds.Contains(i.Id) && i.DeletedAt == null)
                .ToDictionaryAsync(i => i.Id, i => i, cancellationToken);

            var result = new GetTrainManifestResult
            {
                Success = true,
                TrainName = train.Name,
                TrainType = train.TrainType
            };

            // Cars were ordered by CreatedAt, so positions follow creation order starting at 1.
            var position = 1;
            var blockOrder = new HashSet<string>();

            foreach (var car in cars)
            {
                var waybill = car.CurrentWaybill;
                // A car counts as loaded only if it has a waybill, that waybill has a current step
                // and the step says loaded; any missing link means empty.
                var isLoaded = waybill?.CurrentStep?.IsLoaded ?? false;
                var destinationIndustry = "Unknown";
                
                // Without a waybill, or with an industry not found in the preload, the destination
                // stays "Unknown".
                if (waybill != null && destinations.TryGetValue(waybill.DestinationIndustryId, out var industry))
                    destinationIndustry = industry.Name;

                // Example: a car with no light weight carrying a 40-ton load gives 60000 + 40 ×
                // 2000 = 140000 lbs. An empty car adds no load even when its waybill has a
                // tonnage. The int cast drops any fraction of a pound.
                var carWeightLbs = car.LightWeightLbs ?? DefaultCarWeightLbs;
                if (isLoaded && waybill != null && waybill.WeightTons.HasValue)
                {
                    carWeightLbs += (int)(waybill.WeightTons.Value * 2000);
                }

                var length = car.LengthFeet ?? DefaultCarLengthFeet;

                // An unloaded car that has a waybill still shows that waybill's commodity; "Empty"
                // appears only when there is no waybill. Origin tries the location entity, then
                // the free-text description, then "Unknown".
                result.Cars.Add(new ManifestCarDto
                {
                    CarCardId = car.Id,
                    Position = position++,
                    ReportingMarks = car.ReportingMarks,
                    AarCarType = car.AarCarType,
                    CarTypeDescription = car.CarTypeDescription,
                    DestinationBlock = destinationIndustry,
                    IsLoaded = isLoaded,
                    Commodity = waybill?.Commodity ?? "Empty",
                    Origin = car.CurrentLocation?.Name ?? car.CurrentLocationDescription ?? "Unknown",
                    Destination = destinationIndustry,
                    WeightLbs = carWeightLbs,
                    LengthFeet = length
                });

                // The set keeps one entry per destination name, so several cars bound for the same
                // industry, or several "Unknown" ones, add a single block.
                blockOrder.Add(destinationIndustry);
                result.TotalWeightLbs += carWeightLbs;
                result.TotalLengthFeet += length;
            }

            // Dividing by the decimal 2000m keeps fractions, so 150000 lbs gives 75 tons.
            result.TotalTonnage = result.TotalWeightLbs / 2000m;
            result.BlockOrder = blockOrder.ToList();

            // Calculate locomotive power
            // Power is computed from the train id alone, separately from the car list built above.
            result.PowerRequirement = await _trainBuildingService.CalculatePowerAsync(query.TrainId, cancellationToken);

            return result;
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation of the token, is logged with the train id and
            // reported with a generic message instead of the exception text.
            _logger.LogError(ex, "Error querying train manifest for {TrainId}", query.TrainId);
            return new GetTrainManifestResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving the train manifest"
            };
        }
    }
}
