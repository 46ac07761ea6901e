/*
 * Supplies live external data as a combined snapshot, either the latest or after refreshing all
 * sources, or per source as weather observations, energy, labor and economic data, and can
 * generate a current-era episode.
 */
using NorraTia.Application.DTOs.Simulation;

namespace NorraTia.Application.Interfaces;

public interface ILiveDataFeedService
{
    Task<LiveDataFeedSnapshot> GetLatestSnapshotAsync(
        CancellationToken cancellationToken = default);

    Task<LiveDataFeedSnapshot> RefreshAllSourcesAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<LiveWeatherObservation>> GetWeatherAsync(
        CancellationToken cancellationToken = default);

    Task<LiveEnergyData> GetEnergyDataAsync(
        CancellationToken cancellationToken = default);

    Task<LiveLaborData> GetLaborDataAsync(
        CancellationToken cancellationToken = default);

    Task<LiveEconomicData> GetEconomicDataAsync(
        CancellationToken cancellationToken = default);

    Task<CurrentEraEpisodeResult> GenerateCurrentEraEpisodeAsync(
        CancellationToken cancellationToken = default);
}
