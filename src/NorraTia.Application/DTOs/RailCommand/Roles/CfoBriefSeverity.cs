namespace NorraTia.Application.DTOs.RailCommand.Roles;

/// <summary>
/// Severity of an item in the CFO (Chief Financial Officer) brief.
/// </summary>
public enum CfoBriefSeverity
{
    /// <summary>
    /// The same first three members as CeoBriefSeverity, but without Safety.
    /// </summary>
    Info,
    Action,
    Urgent
}
