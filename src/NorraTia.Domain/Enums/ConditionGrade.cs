namespace NorraTia.Domain.Enums;

/// <summary>
/// Condition grade of a collection item.
/// </summary>
public enum ConditionGrade
{
    Fair = 0
}
