namespace NorraTia.Domain.Enums;

/// <summary>
/// Severity of a player report.
/// </summary>
public enum PlayerReportSeverity
{
    Minor = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4
}
