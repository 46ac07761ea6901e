namespace NorraTia.Domain.Enums.Hardware;

/// <summary>
/// The two states a turnout can be commanded to.
/// </summary>
public enum TurnoutState
{
    Normal,
    Reverse
}
