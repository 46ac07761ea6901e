namespace NorraTia.Application.Interfaces;

/// <summary>
/// Counter direction for pulse counting
/// </summary>
public enum CounterDirection
{
    /// <summary>
    /// Up is 0 and so the default.
    /// </summary>
    Up,
    Down
}
