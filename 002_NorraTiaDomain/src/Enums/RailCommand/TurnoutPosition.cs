namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Position of a turnout as commanded or reported; Normal is 0.
/// </summary>
public enum TurnoutPosition
{
    Normal = 0,
    Reverse = 1,
    Unknown = 2,
    Intermediate = 3,
    ClosedNormal = 4,
    ClosedReversed = 5,
    PositionUnknown = 6
}
