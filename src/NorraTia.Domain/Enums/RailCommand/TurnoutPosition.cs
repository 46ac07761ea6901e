namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Position of a turnout as commanded or reported; Normal is 0. ClosedNormal, ClosedReversed and
/// PositionUnknown are the names the cell geometry reads for the Normal, Reverse and Unknown
/// positions the layout and the track editor set.
/// </summary>
public enum TurnoutPosition
{
    Normal = 0,
    Reverse = 1,
    Unknown = 2,
    Intermediate = 3,
    ClosedNormal = Normal,
    ClosedReversed = Reverse,
    PositionUnknown = Unknown
}
