namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Which way a unit in a train faces.
/// </summary>
public enum CardinalOrientation
{
    Forward = 0
}
