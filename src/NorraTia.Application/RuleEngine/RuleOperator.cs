/*
 * Lists the comparison operators a rule condition can use, from equality and ordering to string,
 * membership, null and boolean tests.
 */
namespace NorraTia.Application.RuleEngine;

/// <summary>
/// Comparison operators for rule conditions
/// </summary>
public enum RuleOperator
{
    Equals = 0,
    NotEquals = 1,
    GreaterThan = 2,
    GreaterThanOrEqual = 3,
    LessThan = 4,
    LessThanOrEqual = 5,
    Contains = 6,
    NotContains = 7,
    StartsWith = 8,
    EndsWith = 9,
    In = 10,
    IsNull = 11,
    IsNotNull = 12,
    True = 13,
    False = 14
}
