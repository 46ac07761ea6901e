namespace NorraTia.Application.Interfaces;

/// <summary>
/// Types of switchboard contacts/sensors.
/// </summary>
public enum ContactType
{
    /// <summary>
    /// Implicit values; the order fixes the stored integers.
    /// </summary>
    Brake,
    Stop,
    Speed,
    Action,
    Virtual,
    Counter,
    Indicator,
    Entry,
    Exit
}
