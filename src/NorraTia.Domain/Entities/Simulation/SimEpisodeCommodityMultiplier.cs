/*
 * Records, for one episode, a volume multiplier and a price multiplier on a single commodity code,
 * with an optional reason. Both multipliers default to 1.0, and Create stores its arguments as
 * given without range checks.
 */
namespace NorraTia.Domain.Entities.Simulation;

public class SimEpisodeCommodityMultiplier
{
    public int Id { get; private set; }
    public int EpisodeId { get; private set; }
    /// <summary>
    /// Declared non-null, but Create sets only EpisodeId and leaves this navigation unset.
    /// </summary>
    public virtual SimEpisode Episode { get; private set; } = null!;

    public string CommodityCode { get; private set; } = string.Empty;
    public decimal VolumeMultiplier { get; private set; } = 1.0m;
    public decimal PriceMultiplier { get; private set; } = 1.0m;
    public string? Reason { get; private set; }

    private SimEpisodeCommodityMultiplier() { }

    public static SimEpisodeCommodityMultiplier Create(int episodeId, string commodityCode, decimal volumeMultiplier, decimal priceMultiplier, string? reason = null)
    {
        return new SimEpisodeCommodityMultiplier
        {
            EpisodeId = episodeId,
            CommodityCode = commodityCode,
            VolumeMultiplier = volumeMultiplier,
            PriceMultiplier = priceMultiplier,
            Reason = reason
        };
    }
}
