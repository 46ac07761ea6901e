/*
 * Declares cancellable async lookups for one commodity's demand on a game date, a whole day's
 * traffic summary, a seasonal multiplier for a given month, and a volume interpolated for a year,
 * each keyed by commodity code, era code, date or year.
 */
using NorraTia.Application.DTOs.Simulation;

namespace NorraTia.Application.Interfaces;

public interface IEconomicEngineService
{
    /// <summary>
    /// The multiplier defaults to 1.0m, and the result is nullable, so callers must handle a null
    /// demand.
    /// </summary>
    Task<DemandCalculationResult?> CalculateCommodityDemandAsync(
        string commodityCode, DateTime gameDate, string eraCode,
        decimal economicEventMultiplier = 1.0m,
        CancellationToken cancellationToken = default);

    Task<DailyTrafficSummary> CalculateDailyTrafficAsync(
        DateTime gameDate, string eraCode,
        decimal economicEventMultiplier = 1.0m,
        CancellationToken cancellationToken = default);

    Task<decimal> GetSeasonalMultiplierFromSeedDataAsync(
        string commodityCode, string eraCode, int month,
        CancellationToken cancellationToken = default);

    Task<(long volumeMmbtu, int dataYear)?> GetInterpolatedVolumeAsync(
        string commodityCode, int year,
        CancellationToken cancellationToken = default);
}
