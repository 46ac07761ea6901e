/*
 * Translates a TurnoutPosition into the command-side TurnoutState and into the "Normal"/"Reverse"
 * wire strings. Only Normal and Reverse are accepted, and any other position throws
 * ArgumentOutOfRangeException.
 */
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.Hardware;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

public static class TurnoutPositionVocabulary
{
    public const string NormalWire = "Normal";

    public const string ReverseWire = "Reverse";

    public static TurnoutState ToTurnoutState(TurnoutPosition position) => position switch
    {
        TurnoutPosition.Normal => TurnoutState.Normal,
        TurnoutPosition.Reverse => TurnoutState.Reverse,
        _ => throw new ArgumentOutOfRangeException(
            nameof(position), position,
            "Only Normal/Reverse map to a turnout command state (Moving is indication-only)."),
    };

    /// <summary>
    /// Goes through ToTurnoutState first, so an unsupported position throws from there before this
    /// switch is reached.
    /// </summary>
    public static string ToWire(TurnoutPosition position) => ToTurnoutState(position) switch
    {
        TurnoutState.Reverse => ReverseWire,
        TurnoutState.Normal => NormalWire,
        _ => throw new ArgumentOutOfRangeException(
            nameof(position), ToTurnoutState(position), "Unmappable turnout state."),
    };
}
