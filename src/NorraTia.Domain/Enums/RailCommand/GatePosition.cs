namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Position of a grade-crossing gate.
/// </summary>
public enum GatePosition
{
    Down = 0,
    Up = 1,
    Transit = 2
}
