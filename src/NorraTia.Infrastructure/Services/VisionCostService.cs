/*
 * Computes vision scan charges in cents from pricing options read through IOptionsMonitor on every
 * call, so reloaded settings apply to the next calculation. A batch estimate is a flat count times
 * rate. A single photo's cost is linear in the clamped confidence, then limited by a floor and an
 * optional cap.
 */
using Microsoft.Extensions.Options;
using NorraTia.Application.Services;

namespace NorraTia.Infrastructure.Services;

public sealed class VisionCostService : IVisionCostService
{
    private readonly IOptionsMonitor<VisionPricingOptions> _options;

    public VisionCostService(IOptionsMonitor<VisionPricingOptions> options)
    {
        _options = options;
    }

    /// <summary>Flat per-photo rate (batch = photoCount × base rate).</summary>
    public int EstimateBatchCost(int photoCount)
    {
        if (photoCount <= 0) return 0;
        int basePer = _options.CurrentValue.BasePerPhotoCents;
        // checked makes a very large count times rate throw OverflowException instead of wrapping
        // to a wrong or negative charge.
        return checked(photoCount * basePer);
    }

    /// <summary>Cost for one scan using confidence-based pricing.</summary>
    public int CalculatePhotoCost(decimal confidence)
    {
        if (confidence < 0m) confidence = 0m;
        if (confidence > 1m) confidence = 1m;

        // For example, confidence 0.8 with multiplier 50 and base 10 gives 0.8 × 50 + 10 = 50.
        // Midpoints round away from zero, so 50.5 becomes 51. The floor is applied before the cap,
        // so a cap below the minimum wins.
        VisionPricingOptions opts = _options.CurrentValue;

        // Apply confidence-based pricing formula
        int raw = (int)Math.Round(confidence * opts.ConfidenceMultiplier + opts.BaseConfidenceCents, 0, MidpointRounding.AwayFromZero);

        // Apply minimum floor
        if (raw < opts.MinimumPhotoCostCents)
            raw = opts.MinimumPhotoCostCents;

        // Apply maximum cap if configured
        if (opts.MaxPhotoCostCents.HasValue && raw > opts.MaxPhotoCostCents.Value)
            raw = opts.MaxPhotoCostCents.Value;

        return raw;
    }
}
