namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Type of a safety violation detected by the interlocking.
/// </summary>
public enum SafetyViolationType
{
    SpeedLimitExceeded = 0,
    SignalAtStop = 1,
    BlockOccupied = 2,
    TurnoutLockedByRoute = 3,
    TurnoutOccupied = 4,
    RouteConflict = 5
}
