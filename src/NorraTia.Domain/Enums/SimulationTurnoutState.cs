namespace NorraTia.Domain.Enums;

/// <summary>
/// State of a turnout in the layout simulation.
/// </summary>
public enum SimulationTurnoutState
{
    Unknown = 0,
    Normal = 1,
    Closed = 2,
    Thrown = 3,
    Reverse = 4,
    Diverging = 5
}
