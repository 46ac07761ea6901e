namespace NorraTia.Domain.Enums;

/// <summary>
/// Kind of rule a change event is about.
/// </summary>
public enum RuleChangeEntityType
{
    SystemRule = 0,
    LayoutRule = 1
}
