/*
 * Defines an outbound train's record and the status values it can hold. The booleans for power,
 * brake test and caboose are separate fields from Status, so they can be set independently of it.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Outbound train lifecycle state for yard management
/// </summary>
public enum OutboundStatus
{
    Planning,
    Assembling,
    AirBrakeTest,
    PowerAssigned,
    Ready,
    Departed,
    Building,
    ReadyForInspection,
    InspectionComplete,
    BrakeTested,
    ReadyToDeparture
}

/// <summary>
/// Outbound train information for yard management
/// </summary>
public record OutboundTrainInfo
{
    public required string Symbol { get; init; } = string.Empty;
    public required string Destination { get; init; }
    public DateTime? ScheduledDeparture { get; init; }
    public int TargetCarCount { get; init; }
    public int CurrentCarCount { get; init; }
    public string? DepartureTrack { get; init; }
    /// <summary>
    /// If left unset, Status defaults to Planning, the enum's zero value.
    /// </summary>
    public OutboundStatus Status { get; init; }
    public bool PowerAssigned { get; init; }
    public bool BrakeTestComplete { get; init; }
    public bool CabooseAssigned { get; init; }
}
