/*
 * Lists the layout events that can trigger a rule, each with an explicit integer value, so a
 * member's number stays fixed if members are reordered or inserted.
 */
namespace NorraTia.Domain.RailCommand.Rules;

/// <summary>
/// Layout event that triggers a rule.
/// </summary>
public enum TriggerType
{
    TrackOccupied = 0,
    TrackClear = 1,
    TrackVacated = 2,
    TrackShuntMove = 3,
    MaxSpeedDecreased = 4,
    MaxSpeedIncreased = 5,
    MaxSpeedChanged = 6,
    SpeedAbove = 7,
    SpeedBelow = 8,
    TurnoutThrown = 9,
    SignalAspectChanged = 10,
    WheelCountBrake = 11,
    AEIDragboxDetected = 12,
    AEIHotbox = 13,
    AEIDefectDetected = 14,
    CrewActive = 15
}
