/*
 * Defines a route through an interlocking from an entrance signal to an optional exit signal, with
 * turnout settings, ids of conflicting routes and a lock state held as text that starts as
 * "Unlocked".
 */
namespace NorraTia.Application.DTOs.RailCommand;

public record InterlockingRouteDto
{
    public Guid Id { get; init; }
    public Guid InterlockingId { get; init; }
    public string InterlockingName { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public Guid EntranceSignalId { get; init; }
    public string EntranceSignalName { get; init; } = string.Empty;
    public Guid? ExitSignalId { get; init; }
    public string? ExitSignalName { get; init; }
    /// <summary>
    /// InterlockingRouteDto is a record, but its generated equality compares these lists by
    /// reference, not by their contents.
    /// </summary>
    public List<RouteTurnoutSettingDto> TurnoutSettings { get; init; } = [];
    public List<Guid> ConflictingRouteIds { get; init; } = [];
    public int? MaxSpeedMph { get; init; }
    public bool IsActive { get; init; }
    public string LockState { get; init; } = "Unlocked";
    public DateTime CreatedAt { get; init; }
}

public class RouteTurnoutSettingDto
{
    public Guid TurnoutId { get; init; }
    public string? TurnoutName { get; init; }
    public string Position { get; init; } = "Closed";
}
