namespace NorraTia.Domain.RailCommand.Rules;

/// <summary>
/// Tier of a rule action.
/// </summary>
public enum ActionTier
{

}
