using NorraTia.Application.DTOs.Simulation;

namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// Result of attempting to load the current-era episode with its live data feed.
/// </summary>
public sealed record CurrentEraEpisodeResult
{
    /// <summary>
    /// Success is required, yet Episode, DataSnapshot and ErrorMessage stay null unless set, so
    /// check Success before reading them.
    /// </summary>
    public required bool Success { get; init; }
    public EpisodeDetail? Episode { get; init; }
    public LiveDataFeedSnapshot? DataSnapshot { get; init; }
    public string? ErrorMessage { get; init; }
    public required bool FromCache { get; init; }
}
