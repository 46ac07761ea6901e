/*
 * Immutable shapes for a single train's crew view: an ordered procedure stack with a current
 * position, one switchlist card per car move, a fuller car record and a train summary. Status,
 * move and brake fields are free strings with text defaults rather than enums.
 */
namespace NorraTia.Application.DTOs.RailCommand.Roles;

public sealed record ConductorProcedureStepDto(
    string StepKind,
    string Title,
    string Status);

public sealed class ConductorProcedureStackDto
{
    public Guid TrainId { get; init; }
    public IReadOnlyList<ConductorProcedureStepDto> Steps { get; init; } = Array.Empty<ConductorProcedureStepDto>();
    /// <summary>
    /// Indexes into Steps and defaults to 0, which names no step when Steps is empty, so readers
    /// should check the count first.
    /// </summary>
    public int CurrentStepIndex { get; init; }
}

public sealed class ConductorSwitchlistCardDto
{
    public Guid CardId { get; init; }
    public string CarReportingMark { get; init; } = string.Empty;
    public string CarType { get; init; } = string.Empty;
    /// <summary>
    /// Together with LoadState's default, an unset card reads as a spot move of an empty car.
    /// </summary>
    public string MoveKind { get; init; } = "Spot";
    public string LoadState { get; init; } = "Empty";
    public string Destination { get; init; } = string.Empty;
    public string TrackPosition { get; init; } = string.Empty;
    public string? Note { get; init; }
}

/// <summary>
/// Most members are nullable, so a car record can be sent with unknown lading, weights or
/// mechanical data; only the identity, type, sound flag and notes list always hold a value.
/// </summary>
public sealed class ConductorCarDetailDto
{
    public Guid CardId { get; init; }
    public string CarReportingMark { get; init; } = string.Empty;
    public string CarType { get; init; } = string.Empty;
    public string? Shipper { get; init; }
    public string? Consignee { get; init; }
    public string? Commodity { get; init; }
    public string? BillOfLadingNumber { get; init; }
    public string? Origin { get; init; }
    public string? Destination { get; init; }
    public decimal? LengthFeet { get; init; }
    public decimal? EmptyTons { get; init; }
    public decimal? LoadTons { get; init; }
    public string? BrakeType { get; init; }
    public string? AarMechanical { get; init; }
    public string? DccAddress { get; init; }
    public bool HasSound { get; init; }
    public IReadOnlyList<string> InspectionNotes { get; init; } = Array.Empty<string>();
}

public sealed class ConductorTrainSummaryDto
{
    public Guid TrainId { get; init; }
    public string TrainSymbol { get; init; } = string.Empty;
    public int CarCount { get; init; }
    public int LocomotiveCount { get; init; }
    public decimal LengthFeet { get; init; }
    public decimal TonsTotal { get; init; }
    /// <summary>
    /// Defaults to "Unknown" rather than empty, while NextStopName stays null when no stop is set.
    /// </summary>
    public string BrakeStatus { get; init; } = "Unknown";
    public string? NextStopName { get; init; }
}
