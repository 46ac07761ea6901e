/*
 * Immutable record of one switch crew's identity, availability, current assignment, engine and
 * shift end.
 */
namespace NorraTia.Application.Interfaces;

/// <summary>
/// Switch crew information for dispatch
/// </summary>
public record SwitchCrewInfo
{
    public required string CrewId { get; init; } = string.Empty;
    public required string CrewName { get; init; } = string.Empty;
    /// <summary>
    /// Callers must set this, but they may set it to null.
    /// </summary>
    public required string? CurrentAssignment { get; init; }
    public bool IsAvailable { get; init; }
    public required string? EngineNumber { get; init; }
    public DateTime? ShiftEnd { get; init; }
}
