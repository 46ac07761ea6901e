namespace NorraTia.Application.RuleEngine;

/// <summary>
/// How multiple conditions in a rule group should be combined
/// </summary>
public enum RuleMatchType
{
    /// <summary>
    /// All conditions must be true (AND logic)
    /// </summary>
    All = 0,

    /// <summary>
    /// At least one condition must be true (OR logic)
    /// </summary>
    Any = 1
}
