namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Kind of session a rule override applies to.
/// </summary>
public enum RuleOverrideSessionType
{
    OrgSystem = 0,
    Live = 1,
    Standard = 2
}
