/*
 * Resolves a plan's storage limit in GB, using an explicit value when one is given and otherwise
 * estimating it from item and photo counts.
 */
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Forfait par défaut fondé sur le volume attendu : items × photos/item × 2 MB.
/// </summary>
public class PlanLimitResolver : IPlanLimitResolver
{
    public decimal GetStorageLimitGb(int maxInventoryItems, int maxPhotosPerItem, int? explicitStorageGb = null)
    {
        // An explicit value is returned as is, skipping the clamp and rounding below.
        if (explicitStorageGb.HasValue)
        {
            return explicitStorageGb.Value;
        }

        // Each photo counts as 0.002 GB; for example, 1000 items × 5 photos gives 10 GB.
        var computedGb = maxInventoryItems * (decimal)maxPhotosPerItem * 0.002m;
        // The estimate is kept between 1 and 500 GB.
        if (computedGb < 1m) computedGb = 1m;
        if (computedGb > 500m) computedGb = 500m;
        return decimal.Round(computedGb, 2, MidpointRounding.AwayFromZero);
    }
}
