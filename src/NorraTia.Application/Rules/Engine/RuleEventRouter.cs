using NorraTia.Application.Rules.Evaluation;
using NorraTia.Application.Rules.Parsing;
using NorraTia.Domain.RailCommand.Rules;

namespace NorraTia.Application.Rules.Engine;

/// <summary>
/// Indexes rulesets by trigger key for O(1) event-to-rule matching.
/// </summary>
public sealed class RuleEventRouter
{
    // Tier 1: specific trigger+element indexed rules
    private readonly Dictionary<TriggerKey, List<IndexedRule>> _specificRules = new();
    // Tier 2: wildcard trigger rules (any element of type X)
    private readonly Dictionary<(ElementType, string?), List<IndexedRule>> _wildcardRules = new();

    /// <summary>
    /// A single parser and evaluator are shared by every call, so the router holds per-instance
    /// state and concurrent calls rely on those types tolerating shared use.
    /// </summary>
    private readonly ExpressionParser _parser = new();
    private readonly ExpressionEvaluator _evaluator = new();

    /// <summary>Rebuild indexes from a ruleset.</summary>
    public void IndexRuleset(RulesetDefinition ruleset)
    {
        // Clearing first means each call replaces the whole index rather than merging; rules from
        // an earlier ruleset disappear.
        _specificRules.Clear();
        _wildcardRules.Clear();

        // Disabled rules are never indexed, so turning one back on takes a reindex.
        foreach (var rule in ruleset.EventRules.Where(r => r.Enabled))
        {
            ExpressionNode? ast = null;
            // A condition that fails to parse leaves the rule unindexed, so it never fires.
            if (!string.IsNullOrEmpty(rule.Condition) && !_parser.TryParse(rule.Condition, out ast, out _))
                continue;

            var indexed = new IndexedRule(rule, ast);

            // Extract trigger keys from the rule trigger type
            foreach (var key in MapTriggerToKeys(rule.Trigger))
            {
                // Every key from MapTriggerToKeys has a null element id, so as written all rules
                // land in the wildcard tier.
                if (key.ElementId is not null)
                {
                    if (!_specificRules.TryGetValue(key, out var list))
                    {
                        list = new List<IndexedRule>();
                        _specificRules[key] = list;
                    }
                    list.Add(indexed);
                }
                else
                {
                    // The wildcard tier keys on type and property only, so a rule that maps to
                    // several keys is added once per key and can fire more than once.
                    var wKey = (key.ElementType, key.PropertyName);
                    if (!_wildcardRules.TryGetValue(wKey, out var list))
                    {
                        list = new List<IndexedRule>();
                        _wildcardRules[wKey] = list;
                    }
                    list.Add(indexed);
                }
            }
        }
    }

    /// <summary>Route a state change event to matching rules. O(1).</summary>
    public IReadOnlyList<PendingAction> Evaluate(
        StateChangeEvent change,
        RuleEvaluationContext context)
    {
        var actions = new List<PendingAction>();

        // Tier 1: specific matches
        var specificKey = new TriggerKey(change.ElementType, change.PropertyName, change.ElementId);
        // A change that matches both tiers yields actions from both, and the same rule can appear
        // twice if it was indexed in each.
        if (_specificRules.TryGetValue(specificKey, out var specific))
            EvaluateRules(specific, context, actions);

        // Tier 2: wildcard matches
        var wildcardKey = (change.ElementType, change.PropertyName);
        if (_wildcardRules.TryGetValue(wildcardKey, out var wildcards))
            EvaluateRules(wildcards, context, actions);

        // Sort by tier
        actions.Sort((a, b) => a.Rule.Tier.CompareTo(b.Rule.Tier));

        return actions;
    }

    /// <summary>Total indexed rule count.</summary>
    public int IndexedRuleCount => _specificRules.Values.Sum(l => l.Count) +
                                   _wildcardRules.Values.Sum(l => l.Count);

    private void EvaluateRules(
        List<IndexedRule> rules,
        RuleEvaluationContext context,
        List<PendingAction> actions)
    {
        foreach (var indexed in rules)
        {
            // A null AST means the rule has no condition.
            if (indexed.ConditionAst is null)
            {
                // No condition = always fire
                actions.Add(new PendingAction(indexed.Rule));
                continue;
            }

            try
            {
                var result = _evaluator.Evaluate(indexed.ConditionAst, context);
                // Only a boxed true counts; false, null or a non-boolean result all skip the rule.
                if (result is true)
                    actions.Add(new PendingAction(indexed.Rule));
            }
            catch
            {
                // Skip — don't fail other rules
            }
        }
    }

    /// <summary>Maps a rule trigger type to one or more trigger keys.</summary>
    private static IReadOnlyList<TriggerKey> MapTriggerToKeys(TriggerType trigger) =>
        trigger switch
        {
            TriggerType.TrackOccupied or TriggerType.TrackClear or
            TriggerType.TrackVacated or TriggerType.TrackShuntMove =>
                new[] { new TriggerKey(ElementType.Block, "occupied", null) },
            TriggerType.MaxSpeedDecreased or TriggerType.MaxSpeedIncreased or
            TriggerType.MaxSpeedChanged =>
                new[] { new TriggerKey(ElementType.Track, "speed", null) },
            TriggerType.SpeedAbove or TriggerType.SpeedBelow =>
                new[] { new TriggerKey(ElementType.Track, "speed", null) },
            TriggerType.TurnoutThrown =>
                new[] { new TriggerKey(ElementType.Turnout, "position", null) },
            TriggerType.SignalAspectChanged =>
                new[] { new TriggerKey(ElementType.Signal, "aspect", null) },
            TriggerType.WheelCountBrake =>
                new[] { new TriggerKey(ElementType.Track, "speed", null) },
            TriggerType.AEIDragboxDetected or TriggerType.AEIHotbox or
            TriggerType.AEIDefectDetected =>
                new[] { new TriggerKey(ElementType.AEIDetector, "state", null) },
            TriggerType.CrewActive =>
                Array.Empty<TriggerKey>(),
            _ => Array.Empty<TriggerKey>()
        };
}

/// <summary>An indexed rule with its pre-compiled AST.</summary>
public sealed record IndexedRule(RuleDefinition Rule, ExpressionNode? ConditionAst);

/// <summary>A rule action pending firing.</summary>
public sealed class PendingAction
{
    public RuleDefinition Rule { get; }
    /// <summary>
    /// Stamped when the action is built during evaluation, not when the state change happened.
    /// </summary>
    public DateTime CreatedAtUtc { get; } = DateTime.UtcNow;

    public PendingAction(RuleDefinition rule)
    {
        Rule = rule;
    }
}
