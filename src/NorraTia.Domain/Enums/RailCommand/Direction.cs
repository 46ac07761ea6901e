namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Direction of travel of a train or throttle.
/// </summary>
public enum Direction
{
    Forward = 0,
    Reverse = 1
}
