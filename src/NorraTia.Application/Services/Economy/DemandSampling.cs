using System.Security.Cryptography;
using System.Text;

namespace NorraTia.Application.Services.Economy;

/// <summary>
/// Deterministic pseudo-random sampling for daily demand simulation.
/// Same inputs always produce the same demand values (replay-safe),
/// but each new simulation date produces a new random outcome.
/// </summary>
public static class DemandSampling
{
    /// <summary>
    /// Builds a deterministic Random seeded from SimDate + Era + Region + Commodity.
    /// Uses SHA256 to produce a stable 32-bit seed, so the same date always produces
    /// the same demand outcomes (replay-safe) while different dates produce different
    /// outcomes.
    /// </summary>
    public static Random SeededRandom(DateTime simDate, string era, string region, string commodity)
    {
        // The date is formatted to the day only, so any time-of-day on simDate gives the same
        // seed. The "|" separators keep the fields from running together.
        var seedKey = $"{simDate:yyyy-MM-dd}|{era}|{region}|{commodity}";
        var seedBytes = SHA256.HashData(Encoding.UTF8.GetBytes(seedKey));
        // Takes the first 4 bytes of the hash in platform byte order. Any change to the key format
        // or byte slice changes every replayed outcome.
        var seed = BitConverter.ToInt32(seedBytes, 0);
        // Random seeded with an int reproduces its sequence only within the same runtime
        // implementation.
        return new Random(seed);
    }

    /// <summary>
    /// Weighted random pick from a list of items with associated weights.
    /// Higher weight = more likely to be picked.
    /// </summary>
    public static T WeightedPick<T>(IReadOnlyList<(T Item, decimal Weight)> items, Random rng)
    {
        decimal totalWeight = 0m;
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i].Weight > 0) totalWeight += items[i].Weight;
        }

        // Returns default(T) when the list is empty or no weight is positive.
        if (totalWeight <= 0) return default!;

        // roll falls in [0, totalWeight). For example, with weights 1 and 3 and NextDouble 0.625,
        // roll = 2.5, which passes the first cumulative (1) and stops at the second (4).
        decimal roll = (decimal)rng.NextDouble() * totalWeight;
        decimal cumulative = 0m;
        for (int i = 0; i < items.Count; i++)
        {
            // Zero and negative weights are skipped here too, so they can never be picked and do
            // not shift the cumulative sums.
            if (items[i].Weight <= 0) continue;
            cumulative += items[i].Weight;
            if (roll <= cumulative) return items[i].Item;
        }

        // Fallback (floating point edge case)
        return items[items.Count - 1].Item;
    }
}
