namespace NorraTia.Domain.RailCommand.Rules;

/// <summary>
/// Type of a rule action.
/// </summary>
public enum ActionType
{

}
