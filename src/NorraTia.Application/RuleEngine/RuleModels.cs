namespace NorraTia.Application.RuleEngine;

/// <summary>
/// Represents a rule/policy that can be evaluated against a rule set.
/// </summary>
public sealed class RuleDefinition
{
    /// <summary>
    /// Defaults to a fresh 32-character hex GUID, so two definitions built without an Id never
    /// compare equal by Id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");

    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Controls whether the rule participates during evaluation.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Determines how multiple conditions should be combined.
    /// </summary>
    public RuleMatchType MatchType { get; init; }

    /// <summary>
    /// Ordered list of conditions that must be satisfied to trigger the rule.
    /// </summary>
    public IReadOnlyList<RuleCondition> Conditions { get; init; } = Array.Empty<RuleCondition>();

    /// <summary>
    /// Data made available to the consumer once the rule matches.
    /// </summary>
    public RuleOutcome Outcome { get; init; } = RuleOutcome.Empty;

    /// <summary>
    /// Optional metadata that can be used to group or prioritise rules.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }

    public int Priority { get; init; }
}

public sealed class RuleCondition
{
    /// <summary>
    /// The field or expression to evaluate.
    /// </summary>
    public string LeftOperand { get; init; } = string.Empty;

    public RuleOperator Operator { get; init; }

    /// <summary>
    /// The literal value to compare against. Prefer this when the right-hand side is a constant.
    /// </summary>
    public string? Value { get; init; }

    /// <summary>
    /// The right-hand side expression. Use this when comparing against another field value.
    /// </summary>
    public string? RightOperand { get; init; }

    /// <summary>
    /// Hint for evaluators about how to interpret the value (string, int, decimal, etc.).
    /// </summary>
    public string ValueType { get; init; } = "string";

    /// <summary>
    /// Indicates whether string comparisons should ignore casing.
    /// </summary>
    public bool IgnoreCase { get; init; } = true;
}

public sealed class RuleEngineOptions
{
    public IList<RuleSetOptions> RuleSets { get; set; } = new List<RuleSetOptions>();
}

public sealed class RuleSetOptions
{
    public string Domain { get; set; } = string.Empty;
    /// <summary>
    /// Guid.Empty is the default when no tenant is configured.
    /// </summary>
    public Guid TenantId { get; set; } = Guid.Empty;
    public IList<RuleDefinition> Rules { get; set; } = new List<RuleDefinition>();
}
