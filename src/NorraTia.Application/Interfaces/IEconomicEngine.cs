using NorraTia.Domain.Entities.Simulation;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Generates daily demand order manifests from commodity volume data and
/// seasonal multipliers. Uses era-era volume baselines with year metadata
/// to produce era-appropriate commodity flows.
/// </summary>
public interface IEconomicEngine
{
    /// <summary>Generates a full day of demand for a single era.</summary>
    Task<DailyDemandResult> GenerateDailyDemandAsync(int eraId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Calculates the demand for a single commodity given an episode.
    /// </summary>
    CommodityDemand CalculateCommodityDemand(
        SimCommodityType commodity, SimEpisode episode, SimCommodityEraVolume eraVolume, decimal seasonalFactor);

    /// <summary>
    /// Computes the traffic multiplier from era-level macro variables.
    /// </summary>
    decimal GetTrafficMultiplier(SimEpisode episode);

    /// <summary>
    /// Generates demand for all eras for a given day.
    /// </summary>
    Task<DailyDemandResult> GenerateDailyDemandForAllErasAsync(CancellationToken cancellationToken = default);
}
