namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// How much control the automation keeps over a scheduled operation.
/// </summary>
public enum AutomationLevel
{

}
