namespace NorraTia.Domain.RailCommand.CellConnections;

/// <summary>
/// One of the eight neighbours of a switchboard cell, clockwise from East (0=E, 1=SE, 2=S, 3=SW, 4=W, 5=NW, 6=N, 7=NE); adding 4 gives the opposite side. The short and screen-relative names are aliases.
/// </summary>
public enum CellDirection
{
    East = 0,
    SouthEast = 1,
    South = 2,
    SouthWest = 3,
    West = 4,
    NorthWest = 5,
    North = 6,
    NorthEast = 7,
    E = East,
    SE = SouthEast,
    S = South,
    SW = SouthWest,
    W = West,
    NW = NorthWest,
    N = North,
    NE = NorthEast,
    Right = East,
    RightDown = SouthEast,
    Down = South,
    LeftDown = SouthWest,
    Left = West,
    LeftUp = NorthWest,
    Up = North,
    RightUp = NorthEast
}
