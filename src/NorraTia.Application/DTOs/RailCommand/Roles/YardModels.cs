/*
 * Init-only view models for a yard screen: a yard summary with references to other yards,
 * per-track occupancy rows, car inventory items, classification cuts, inbound and outbound train
 * lists, and a track detail that nests its cars. None of these types computes anything; counts,
 * percentages and tones arrive already filled in by whoever builds them. Collection properties
 * default to empty arrays and several strings to fixed placeholder text, so an object created
 * without setting them has empty lists rather than null.
 */
namespace NorraTia.Application.DTOs.RailCommand.Roles;

public sealed class YardOverviewDto
{
    public Guid LayoutId { get; init; }
    public Guid YardLocationId { get; init; }
    public string YardName { get; init; } = string.Empty;
    public string YardType { get; init; } = "Yard";
    public int TrackCount { get; init; }
    public int TotalCarCapacity { get; init; }
    public int CurrentCarCount { get; init; }
    /// <summary>
    /// UtilizationPercent is stored rather than derived from CurrentCarCount and TotalCarCapacity,
    /// so nothing here keeps the three in step.
    /// </summary>
    public decimal UtilizationPercent { get; init; }
    public int TracksNearCapacity { get; init; }
    public int CarsToClassify { get; init; }
    public int InboundTrainCount { get; init; }
    public int OutboundTrainCount { get; init; }
    public IReadOnlyList<YardLocationRefDto> OtherYards { get; init; } = Array.Empty<YardLocationRefDto>();
}

/// <summary>
/// Positional record: equality compares all four values, so two references to the same location
/// with different names or track counts are unequal.
/// </summary>
public sealed record YardLocationRefDto(Guid LocationId, string Name, string YardType, int TrackCount);

public sealed class YardTrackOccupancyDto
{
    public Guid TrackId { get; init; }
    public string TrackName { get; init; } = string.Empty;
    public string TrackType { get; init; } = string.Empty;
    public int Capacity { get; init; }
    public int CurrentCars { get; init; }
    public int AvailableSpots { get; init; }
    public decimal UtilizationPercent { get; init; }
    /// <summary>
    /// OccupancyTone falls back to "open" when not set; any other tone is a free string chosen by
    /// the builder.
    /// </summary>
    public string OccupancyTone { get; init; } = "open";
    public bool IsMainline { get; init; }
    public int SortOrder { get; init; }
}

public sealed class YardCarInventoryItemDto
{
    public Guid CardId { get; init; }
    public string ReportingMarks { get; init; } = string.Empty;
    public string CarType { get; init; } = string.Empty;
    /// <summary>
    /// Unset text fields fall back to placeholders, so a car built without track or load data shows
    /// "Unassigned", "Empty" and "InYard" rather than blanks.
    /// </summary>
    public string TrackName { get; init; } = "Unassigned";
    public string LoadState { get; init; } = "Empty";
    public string Commodity { get; init; } = "Empty";
    public string Destination { get; init; } = string.Empty;
    public string Status { get; init; } = "InYard";
    public bool IsBadOrder { get; init; }
    public bool IsHazmat { get; init; }
    public bool IsForeign { get; init; }
}

public sealed class YardClassificationCutDto
{
    public string BlockName { get; init; } = string.Empty;
    public int CarCount { get; init; }
    public string Priority { get; init; } = "Normal";
    public int LoadedCount { get; init; }
    public bool HasHazmat { get; init; }
}

public sealed class YardInboundOutboundDto
{
    public Guid YardLocationId { get; init; }
    public IReadOnlyList<YardTrainRefDto> Inbound { get; init; } = Array.Empty<YardTrainRefDto>();
    public IReadOnlyList<YardTrainRefDto> Outbound { get; init; } = Array.Empty<YardTrainRefDto>();
}

public sealed class YardTrainRefDto
{
    public Guid TrainId { get; init; }
    public string TrainSymbol { get; init; } = string.Empty;
    public string TrainType { get; init; } = string.Empty;
    public int CarCount { get; init; }
    /// <summary>
    /// Direction defaults to "Inbound", so a train placed in the Outbound list still reads
    /// "Inbound" unless this is set explicitly.
    /// </summary>
    public string Direction { get; init; } = "Inbound";
    public string StatusHeadline { get; init; } = string.Empty;
}

public sealed class YardTrackDetailDto
{
    public Guid TrackId { get; init; }
    public string TrackName { get; init; } = string.Empty;
    public string TrackType { get; init; } = string.Empty;
    public int Capacity { get; init; }
    public int CurrentCars { get; init; }
    public int AvailableSpots { get; init; }
    public decimal UtilizationPercent { get; init; }
    /// <summary>
    /// LengthFeet is nullable, unlike Capacity, so a track can carry a car capacity without a known
    /// length.
    /// </summary>
    public decimal? LengthFeet { get; init; }
    public IReadOnlyList<string> AcceptedCarTypes { get; init; } = Array.Empty<string>();
    public IReadOnlyList<YardCarInventoryItemDto> Cars { get; init; } = Array.Empty<YardCarInventoryItemDto>();
}
