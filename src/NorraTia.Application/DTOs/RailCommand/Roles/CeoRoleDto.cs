namespace NorraTia.Application.DTOs.RailCommand.Roles;

/// <summary>
/// Severity of an item in the CEO (Chief Executive Officer) brief.
/// </summary>
public enum CeoBriefSeverity
{
    /// <summary>
    /// Safety is last, so comparisons by value treat it as above Urgent.
    /// </summary>
    Info,
    Action,
    Urgent,
    Safety,
    Attention = Action
}

/// <summary>
/// Display tone of a C-suite KPI tile.
/// </summary>
public enum CsuiteKpiTone
{
    /// <summary>
    /// Neutral is 0 and therefore the default tone.
    /// </summary>
    Neutral,
    Good,
    Warning,
    Critical,
    Info,
    Up = Good,
    Warn = Warning,
    Down = Critical
}
