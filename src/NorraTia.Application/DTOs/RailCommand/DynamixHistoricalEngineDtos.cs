/*
 * Data shapes that group historical episodes under one date string; each episode carries its era,
 * number, historical date, title, traffic volume index and optional briefing.
 */
namespace NorraTia.Application.DTOs.RailCommand;

public sealed class CurrentEpisodesDto
{
    /// <summary>
    /// Held as a string rather than a DateTime.
    /// </summary>
    public required string Date { get; init; }

    public required List<EpisodeDto> Episodes { get; init; }
}

public sealed class EpisodeDto
{
    public int Id { get; init; }
    public required string Era { get; init; }
    public int EpisodeNumber { get; init; }
    public DateTime HistoricalDate { get; init; }
    public required string Title { get; init; }
    public string? Subtitle { get; init; }
    public decimal TrafficVolumeIndex { get; init; }
    public string? HistoricalBriefing { get; init; }
}
