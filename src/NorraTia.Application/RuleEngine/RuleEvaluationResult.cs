/*
 * Immutable result of a rule evaluation. It is either the shared NotMatched instance, which has no
 * rule, or a matched rule from FromRule, whose outcome and metadata are read from that rule.
 */
namespace NorraTia.Application.RuleEngine;

public sealed class RuleEvaluationResult
{
    private RuleEvaluationResult(bool matched, RuleDefinition? rule)
    {
        Matched = matched;
        Rule = rule;
    }

    public bool Matched { get; }

    public RuleDefinition? Rule { get; }

    /// <summary>
    /// Null whenever no rule matched.
    /// </summary>
    public RuleOutcome? Outcome => Rule?.Outcome;

    public IReadOnlyDictionary<string, string>? Metadata => Rule?.Metadata;

    public static RuleEvaluationResult FromRule(RuleDefinition rule) => new(true, rule);

    public static RuleEvaluationResult NotMatched { get; } = new(false, null);
}
