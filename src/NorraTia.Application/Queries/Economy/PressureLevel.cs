namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Coarse pressure band.
/// </summary>
public enum PressureLevel
{
    /// <summary>
    /// Low is 0 and so the default band.
    /// </summary>
    Low,
    Medium,
    High
}
