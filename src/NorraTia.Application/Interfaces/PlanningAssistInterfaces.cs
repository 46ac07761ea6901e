/*
 * Immutable records hold a snapshot of yard state: track capacity and occupancy, each car's track
 * position and routing, and inbound trains with their block destinations. Text properties default
 * to empty strings, and optional data uses nullable types.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Current track state in the yard. Used to understand current yard state before planning.
/// </summary>
public record YardTrackInfo
{
    public string TrackId { get; init; } = string.Empty;
    public string TrackName { get; init; } = string.Empty;
    public YardTrackType TrackType { get; init; }
    public int CapacityCars { get; init; }
    public int CurrentCarCount { get; init; }
    public int CapacityFeet { get; init; }
    public int CurrentLengthFeet { get; init; }
    public string? AssignedTo { get; init; }
    public string? BlockingDestination { get; init; }
    /// <summary>
    /// Only the car count decides occupancy; length in feet is not checked.
    /// </summary>
    public bool IsOccupied => CurrentCarCount > 0;
    /// <summary>
    /// Counts cars only and is not clamped: 40 capacity holding 42 cars gives -2.
    /// </summary>
    public int RemainingCapacityCars => CapacityCars - CurrentCarCount;
}

/// <summary>
/// Car currently in the yard with its position and destination.
/// </summary>
public record YardCarInfo
{
    public string CarId { get; init; } = string.Empty;
    public string ReportingMark { get; init; } = string.Empty;
    public string CarType { get; init; } = string.Empty;
    public string CurrentTrack { get; init; } = string.Empty;
    public int PositionOnTrack { get; init; }
    public string? LoadStatus { get; init; }
    public string? Commodity { get; init; }
    public string? Origin { get; init; }
    public string? Destination { get; init; }
    public string? NextYard { get; init; }
    public string? IndustrySpot { get; init; }
    public bool IsBadOrder { get; init; }
    public bool IsForeignCar { get; init; }
    public int? DaysOnProperty { get; init; }
    /// <summary>
    /// A car built without a length gets 50 feet.
    /// </summary>
    public int LengthFeet { get; init; } = 50;
    public int WeightTons { get; init; }
}

/// <summary>
/// Inbound train arriving at the yard with blocking information.
/// </summary>
public record InboundTrainInfo
{
    public string Symbol { get; init; } = string.Empty;
    public string? Origin { get; init; }
    /// <summary>
    /// Nullable so an unknown expected time stays apart from a real one; ActualArrival works the
    /// same way.
    /// </summary>
    public DateTime? ExpectedArrival { get; init; }
    public DateTime? ActualArrival { get; init; }
    public int CarCount { get; init; }
    public int LengthFeet { get; init; }
    public int TonnageGross { get; init; }
    public string? AssignedTrack { get; init; }
    public InboundStatus Status { get; init; }
    /// <summary>
    /// Starts as an empty list. Init-only stops reassignment, but the list's contents can still
    /// change.
    /// </summary>
    public List<string> BlockDestinations { get; init; } = new();
}
