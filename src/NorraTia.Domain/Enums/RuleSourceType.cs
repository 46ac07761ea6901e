namespace NorraTia.Domain.Enums;

/// <summary>
/// Type of a rule source.
/// </summary>
public enum RuleSourceType
{
    Ecfr = 0,
    StateRulebook = 1
}
