namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// Technology available in the current era.
/// </summary>
public sealed record EpisodeTechnologyDto
{
    /// <summary>
    /// Category, key and both availability flags are required at construction, while the display
    /// name may be absent.
    /// </summary>
    public required string Category { get; init; }
    public required string TechnologyKey { get; init; }
    public string? DisplayName { get; init; }
    public required bool IsAvailable { get; init; }
    public required bool IsNewThisEpisode { get; init; }
}
