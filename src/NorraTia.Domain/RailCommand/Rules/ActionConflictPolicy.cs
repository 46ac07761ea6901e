namespace NorraTia.Domain.RailCommand.Rules;

/// <summary>
/// How a rule resolves a conflict between actions.
/// </summary>
public enum ActionConflictPolicy
{

}
