namespace NorraTia.Application.DTOs.RailCommand.Roles;

/// <summary>
/// Severity of a COO (Chief Operating Officer) alert.
/// </summary>
public enum CooAlertSeverity
{
    /// <summary>
    /// Ordered by increasing severity.
    /// </summary>
    Info,
    Warning,
    Critical
}

/// <summary>
/// Health state of a division in the COO rollup.
/// </summary>
public enum CooDivisionState
{
    /// <summary>
    /// Ordered from healthy to worst; Green is the default.
    /// </summary>
    Green,
    Warn,
    Alert
}
