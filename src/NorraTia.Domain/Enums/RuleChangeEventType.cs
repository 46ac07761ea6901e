namespace NorraTia.Domain.Enums;

/// <summary>
/// Kind of change made to a rule.
/// </summary>
public enum RuleChangeEventType
{
    Created = 0,
    Updated = 1
}
