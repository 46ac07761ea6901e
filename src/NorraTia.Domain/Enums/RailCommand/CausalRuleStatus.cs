namespace NorraTia.Domain.Enums.RailCommand;

/// <summary>
/// Lifecycle status of a causal rule.
/// </summary>
public enum CausalRuleStatus
{
    Deprecated = 0,
    Active = 1
}
