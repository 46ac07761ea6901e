namespace NorraTia.Application.Interfaces;

/// <summary>
/// Comparison operators for conditions.
/// </summary>
public enum ComparisonOperator
{
    /// <summary>
    /// InRange takes two bounds; the string operators apply to text values.
    /// </summary>
    Equal,
    NotEqual,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    Contains,
    StartsWith,
    EndsWith,
    InRange
}
