/*
 * Estimates the vision cost for a number of photos across a set of confidence levels. The handler
 * normalizes the count and the buckets, then prices one photo at each bucket through the cost
 * service. It rounds the average of those prices to whole cents and multiplies it by the photo
 * count. A zero count returns early with zero cost but still reports the normalized buckets.
 */
using NorraTia.Application.FinOps.Dtos;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;

namespace NorraTia.Application.FinOps.Queries;

public sealed record SimulateVisionPricingImpactQuery(
    int PhotoCount,
    IReadOnlyCollection<decimal> ConfidenceBuckets)
    : IQuery<VisionCostSimulationResultDto>;

public sealed class SimulateVisionPricingImpactQueryHandler
    : IQueryHandler<SimulateVisionPricingImpactQuery, VisionCostSimulationResultDto>
{
    private readonly IVisionPricingProvider _pricingProvider;
    private readonly IVisionCostService _costService;

    public SimulateVisionPricingImpactQueryHandler(
        IVisionPricingProvider pricingProvider,
        IVisionCostService costService)
    {
        _pricingProvider = pricingProvider;
        _costService = costService;
    }

    public async Task<VisionCostSimulationResultDto> HandleAsync(
        SimulateVisionPricingImpactQuery query,
        CancellationToken cancellationToken)
    {
        // Negative photo counts are treated as zero.
        var count = query.PhotoCount < 0 ? 0 : query.PhotoCount;
        // Supplied buckets are limited to the range 0 to 1, deduplicated and sorted. A null or
        // empty collection uses four default levels. If every supplied value is out of range, the
        // list ends up empty.
        var buckets = query.ConfidenceBuckets?.Count > 0
            ? query.ConfidenceBuckets.Where(c => c >= 0m && c <= 1m).Distinct().OrderBy(c => c).ToList()
            : new List<decimal> { 0.25m, 0.50m, 0.75m, 0.90m };

        if (count == 0)
        {
            return new VisionCostSimulationResultDto
            {
                PhotoCount = 0,
                ConfidenceBuckets = buckets.ToArray(),
                TotalEstimatedCents = 0,
                AveragePerPhotoCents = 0
            };
        }

        // The current pricing is fetched and then discarded, and the costs below come only from
        // CalculatePhotoCost.
        _ = await _pricingProvider.GetCurrentAsync();

        var perCost = new List<int>(buckets.Count);
        foreach (var confidence in buckets)
        {
            var cost = _costService.CalculatePhotoCost(confidence);
            perCost.Add(cost);
        }

        // Costs 2, 3, 3 and 4 average exactly 3. Costs 2 and 3 average 2.5, which rounds away from
        // zero to 3. An empty bucket list gives 0.
        var avg = perCost.Count == 0
            ? 0
            : (int)Math.Round(perCost.Average(), 0, MidpointRounding.AwayFromZero);
        // checked makes an int overflow throw OverflowException instead of wrapping. For example,
        // an average of 3 with a count above 715,827,882 throws.
        var total = checked(avg * count);

        return new VisionCostSimulationResultDto
        {
            PhotoCount = count,
            ConfidenceBuckets = buckets.ToArray(),
            TotalEstimatedCents = total,
            AveragePerPhotoCents = avg
        };
    }
}
