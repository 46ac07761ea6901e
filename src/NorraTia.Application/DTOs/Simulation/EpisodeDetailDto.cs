/*
 * Immutable records describe one simulation episode for a briefing view. EpisodeDetail carries the
 * episode's own fields, its era's id, code and name, one EpisodeEconomicSnapshot, and read-only
 * lists of commodity, weather, event, technology and role-challenge entries. Every required member
 * must be set in the object initializer or the code will not compile. After construction, values
 * change only through a `with` copy.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// Composite DTO for the episode briefing screen — includes era context,
/// economic snapshot, and all active catalog overrides for the episode.
/// </summary>
public sealed record EpisodeDetail
{
    public required int EpisodeId { get; init; }
    public required int EraId { get; init; }
    public required string EraCode { get; init; }
    public required string EraName { get; init; }
    public required int EpisodeNumber { get; init; }
    public required int CycleYear { get; init; }
    public required DateTime HistoricalDate { get; init; }
    public required string Title { get; init; }
    /// <summary>
    /// These four optional text fields stay null when an initializer leaves them out.
    /// </summary>
    public string? Subtitle { get; init; }
    public string? HistoricalBriefing { get; init; }
    public string? NewspaperHeadline { get; init; }
    public string? HistoricalPhotoUrl { get; init; }
    public required int NarrativeAct { get; init; }
    public required bool IsLandmark { get; init; }

    /// <summary>
    /// Economics is one nested required object, not a list, so each episode carries exactly one set
    /// of economic figures.
    /// </summary>
    public required EpisodeEconomicSnapshot Economics { get; init; }
    /// <summary>
    /// The lists are declared non-nullable and read-only, so an episode with no entries of a kind
    /// is given an empty list.
    /// </summary>
    public required IReadOnlyList<EpisodeCommodityMultiplierDto> CommodityMultipliers { get; init; }
    public required IReadOnlyList<EpisodeWeatherDto> Weather { get; init; }
    public required IReadOnlyList<EpisodeEventDto> Events { get; init; }
    public required IReadOnlyList<EpisodeTechnologyDto> Technologies { get; init; }
    public required IReadOnlyList<EpisodeRoleChallengeDto> RoleChallenges { get; init; }
}

public sealed record EpisodeEconomicSnapshot
{
    /// <summary>
    /// The figures are decimal, and nothing here bounds their range or fixes their units.
    /// </summary>
    public required decimal TrafficVolumeIndex { get; init; }
    public required decimal GdpGrowthRate { get; init; }
    public required decimal UnemploymentRate { get; init; }
    public required decimal ConsumerConfidence { get; init; }
    public required decimal InterestRate { get; init; }
    public required decimal InflationRate { get; init; }
}

public sealed record EpisodeCommodityMultiplierDto
{
    public required string CommodityCode { get; init; }
    /// <summary>
    /// Volume and price scale independently, and no range check is applied.
    /// </summary>
    public required decimal VolumeMultiplier { get; init; }
    public required decimal PriceMultiplier { get; init; }
    public string? Reason { get; init; }
}

public sealed record EpisodeWeatherDto
{
    public required string Region { get; init; }
    public required int TemperatureFahrenheit { get; init; }
    public required string Precipitation { get; init; }
    public required string Severity { get; init; }
    /// <summary>
    /// Precipitation and Severity are free strings, so any value passes unchecked.
    /// </summary>
    public required decimal TrafficImpactMultiplier { get; init; }
    public string? Description { get; init; }
}
