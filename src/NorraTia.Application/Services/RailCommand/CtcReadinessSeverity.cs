namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Severity of a single CTC readiness check.
/// </summary>
public enum CtcReadinessSeverity
{
    /// <summary>
    /// The values rise with severity, so the worst check can be found by comparing numbers, and
    /// Blocker ranks highest.
    /// </summary>
    Info = 0,
    Warning = 1,
    Blocker = 2,
}
