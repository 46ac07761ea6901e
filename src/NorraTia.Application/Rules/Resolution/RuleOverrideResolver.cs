using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Rules.Evaluation;
using NorraTia.Application.Rules.Parsing;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Rules.Resolution;

/// <summary>
/// Resolves the outcome of a <see cref="SystemRule"/> for a given
/// session/date/organization combination, layering scoped
/// <see cref="RuleOverride"/> rows on top of the base rule:
///   Specificity:    scored by <see cref="ScopeMatcher.SpecificityScore"/>; ties go to the
///                   earliest created override.
///   Enabled flag:   a Disabled override at the deepest matching scope wins.
///   Action policy:  per-rule from the rule's ActionType.
///   Validity:       EffectiveFrom/EffectiveTo filter applied before specificity sort.
/// </summary>
public sealed class RuleOverrideResolver : IRuleOverrideResolver
{
    private readonly IApplicationDbContext _db;
    private readonly ExpressionParser _parser;
    private readonly ExpressionEvaluator _evaluator;
    private readonly ILogger<RuleOverrideResolver> _logger;

    public RuleOverrideResolver(
        IApplicationDbContext db,
        ExpressionParser parser,
        ExpressionEvaluator evaluator,
        ILogger<RuleOverrideResolver> logger)
    {
        _db = db;
        _parser = parser;
        _evaluator = evaluator;
        _logger = logger;
    }

    public async Task<RuleResolverResult> ResolveAsync(
        SystemRule rule,
        RuleResolutionContext scopeContext,
        RuleEvaluationContext evaluationContext,
        CancellationToken ct = default)
    {
        // 1. Pull every active override for this rule in the caller's sessions,
        //    then keep those whose scope matches the context.
        var sessionIds = scopeContext.LiveSessionId.HasValue
            ? new[] { scopeContext.LiveSessionId.Value, scopeContext.OrgSystemSessionId }
            : new[] { scopeContext.OrgSystemSessionId };

        // The validity window is inclusive at both ends, and a null bound means open-ended.
        var asOf = scopeContext.AsOfDate;

        // Single round-trip; the matcher does the scope filtering in-memory.
        var raw = await _db.RuleOverrides
            .Where(o => o.SystemRuleId == rule.Id)
            .Where(o => sessionIds.Contains(o.SessionId))
            .Where(o => (o.EffectiveFrom == null || o.EffectiveFrom <= asOf) &&
                        (o.EffectiveTo == null || o.EffectiveTo >= asOf))
            .ToListAsync(ct);

        // Highest specificity first, ties broken by earliest CreatedAt, so matched[0] is the
        // deepest and oldest match.
        var matched = raw
            .Where(o => ScopeMatcher.Matches(o, scopeContext))
            .OrderByDescending(o => ScopeMatcher.SpecificityScore(o))
            .ThenBy(o => o.CreatedAt)
            .ToList();

        // No overrides at any level: the engine goes on with the base rule.
        if (matched.Count == 0)
        {
            return RuleResolverResult.NoMatch();
        }

        // 2. Enabled-flag rule: if any match at the deepest specificity score is
        //    Disabled, the rule is disabled regardless of what any less-specific
        //    override says. Otherwise drop disabled overrides and proceed with
        //    the survivors.
        var deepestScore = ScopeMatcher.SpecificityScore(matched[0]);
        // Only disabled overrides tied at the deepest score count; a disable at a shallower scope
        // is ignored and is simply dropped from the survivors.
        var disabler = matched.FirstOrDefault(o => o.IsDisabled && ScopeMatcher.SpecificityScore(o) == deepestScore);
        if (disabler is not null)
        {
            _logger.LogDebug(
                "Rule {RuleId} disabled by override {OverrideId} (depth {Depth})",
                rule.Id, disabler.Id, deepestScore);
            return RuleResolverResult.Suppressed(
                new RuleOverrideMatch
                {
                    OverrideId = disabler.Id,
                    Specificity = deepestScore,
                    Expression = disabler.OverrideExpression ?? string.Empty,
                    EvaluatedValue = false,
                    IsDisabled = true,
                    Source = "override",
                },
                disabler.Description ?? $"Disabled by override {disabler.Id}");
        }

        var survivors = matched.Where(o => !o.IsDisabled).ToList();
        // Every match may be a shallower disable (the deepest one enabled is tested above), so
        // nothing may survive.
        if (survivors.Count == 0)
        {
            return RuleResolverResult.NoMatch();
        }

        var policy = InferCompositionPolicy(rule);

        // 3. Evaluate each surviving override's expression in isolation (an override without an
        //    expression carries the base rule's condition), then sort by scope specificity (most
        //    specific → least specific) so ActionComposer.ReduceMostSpecific takes element 0.
        var evaluatedMatches = new List<RuleOverrideMatch>(survivors.Count);
        foreach (var o in survivors)
        {
            var expression = string.IsNullOrWhiteSpace(o.OverrideExpression)
                ? rule.ConditionExpressionText
                : o.OverrideExpression;
            object? perMatchValue;
            try
            {
                perMatchValue = _evaluator.Evaluate(_parser.Parse(expression), evaluationContext);
            }
            catch (Exception ex)
            {
                // A failure in one override falls back to the base rule's condition for that
                // override only; the others still evaluate.
                _logger.LogWarning(ex,
                    "Override {OverrideId} expression failed to evaluate; falling back to base rule condition",
                    o.Id);
                expression = rule.ConditionExpressionText;
                perMatchValue = _evaluator.Evaluate(_parser.Parse(expression), evaluationContext);
            }

            evaluatedMatches.Add(new RuleOverrideMatch
            {
                OverrideId = o.Id,
                Specificity = ScopeMatcher.SpecificityScore(o),
                Expression = expression,
                EvaluatedValue = perMatchValue!,
                Source = "override",
            });
        }

        var sortedMatches = evaluatedMatches
            .OrderByDescending(m => m.Specificity)
            .ToList();

        var composed = ActionComposer.Compose(policy, sortedMatches);

        _logger.LogDebug(
            "Rule {RuleId}: composed {Count} overrides via {Policy} -> {Value}",
            rule.Id, sortedMatches.Count, policy, composed);

        return RuleResolverResult.Composed(composed!, sortedMatches, policy);
    }

    /// <summary>
    /// Infers the per-rule composition policy from the rule's ActionType.
    /// </summary>
    internal static ActionCompositionPolicy InferCompositionPolicy(SystemRule rule)
    {
        // Matching is ordinal and case-sensitive, so "set_turnout" and "SetMaxSpeedStep" must
        // match the stored ActionType exactly; any unlisted type falls back to MostSpecific.
        return rule.ActionType switch
        {
            // Safety clauses — most restrictive wins.
            "clamp_speed_step"      => ActionCompositionPolicy.Min,
            "clamp_speed_mph"       => ActionCompositionPolicy.Min,
            "SetMaxSpeedStep"       => ActionCompositionPolicy.Min,

            // Boolean launch-blockers — OR semantics (any tier vetoing wins).
            "reject_movement"       => ActionCompositionPolicy.Or,

            // Owner-bound overrides — most-specific wins.
            "set_signal_aspect"     => ActionCompositionPolicy.MostSpecific,
            "set_turnout"           => ActionCompositionPolicy.MostSpecific,
            "hold_signal"           => ActionCompositionPolicy.MostSpecific,
            "release_route"         => ActionCompositionPolicy.MostSpecific,

            // Broadcast actions — every tier's value is informationally useful.
            "log_event"             => ActionCompositionPolicy.AllFire,
            "announce"               => ActionCompositionPolicy.AllFire,

            // Crossing actuation — any tier asking to activate wins.
            "activate_crossing"     => ActionCompositionPolicy.Or,

            // Horn rules — most-specific wins.
            "require_horn"          => ActionCompositionPolicy.MostSpecific,
            "play_horn"             => ActionCompositionPolicy.MostSpecific,

            // Routing cost and class rules — the deepest scope owns the value.
            "route.edge_cost.siding"
                                    => ActionCompositionPolicy.MostSpecific,
            "route.edge_cost.locked"
                                    => ActionCompositionPolicy.MostSpecific,
            "route.edge_cost.yard"
                                    => ActionCompositionPolicy.MostSpecific,
            "route.class_priority"
                                    => ActionCompositionPolicy.MostSpecific,
            "route.edge_cost.industrial"
                                    => ActionCompositionPolicy.MostSpecific,
            "route.edge_cost.occupied"
                                    => ActionCompositionPolicy.MostSpecific,
            "route.edge_cost.turnout_realign"
                                    => ActionCompositionPolicy.MostSpecific,
            "route.class_weight"
                                    => ActionCompositionPolicy.MostSpecific,

            // Reservation policy — most-specific wins (deepest scope owns the policy).
            "reservation.policy"        => ActionCompositionPolicy.MostSpecific,
            "reservation.policy_name"   => ActionCompositionPolicy.MostSpecific,

            // Mainline-preference flag — ON-only contribution.
            // Any layout asking to prefer mainline wins OR aggregation.
            "route.prefer_mainline"     => ActionCompositionPolicy.Or,

            _ => ActionCompositionPolicy.MostSpecific
        };
    }
}
