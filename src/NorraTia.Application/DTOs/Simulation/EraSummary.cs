namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// Lightweight era overview for era-picker UI.
/// </summary>
public sealed record EraSummary
{
    public required int EraId { get; init; }
    public required string Code { get; init; }
    public required string Name { get; init; }
    /// <summary>
    /// HistoricalStart and HistoricalEnd carry no check that the start comes before the end.
    /// </summary>
    public required DateTime HistoricalStart { get; init; }
    public required DateTime HistoricalEnd { get; init; }
    public required int CurrentEpisodeNumber { get; init; }
    public required int CurrentCycleYear { get; init; }
    public required bool IsActive { get; init; }
    public string? Themes { get; init; }
    /// <summary>
    /// This is a required int, so the value has to be supplied even where an era has no real clock
    /// ratio.
    /// </summary>
    public required int OperationsClockRatio { get; init; }

    /// <summary>
    /// Title of the current episode in this era, if one exists.
    /// </summary>
    public string? CurrentEpisodeTitle { get; init; }
}
