namespace NorraTia.Domain.Entities;

/// <summary>
/// Compass direction, clockwise from North (stored by number: East is 2).
/// </summary>
public enum CardinalDirection
{
    North = 0,
    NorthEast = 1,
    East = 2,
    SouthEast = 3,
    South = 4,
    SouthWest = 5,
    West = 6,
    NorthWest = 7
}
