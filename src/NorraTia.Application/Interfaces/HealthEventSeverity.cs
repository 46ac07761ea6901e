namespace NorraTia.Application.Interfaces;

/// <summary>
/// Severity of a health event.
/// </summary>
public enum HealthEventSeverity
{
    /// <summary>
    /// The values rise with severity, so Critical compares above Info.
    /// </summary>
    Info = 0,
    Warning = 1,
    Error = 2,
    Critical = 3
}
