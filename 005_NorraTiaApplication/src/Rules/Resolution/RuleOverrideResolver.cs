using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Rules.Evaluation;
using NorraTia.Application.Rules.Parsing;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Rules.Resolution;

/// <summary>
/// Resolves the applied value of a <see cref="SystemRule"/> for a given
/// session/date/organization combination, layering scoped
/// <see cref="RuleOverride"/> rows on top of the base rule:
///   Specificity:    scored by <see cref="ScopeMatcher.SpecificityScore"/>; ties go to the
///                   earliest created override.
///   Enabled flag:   a Disabled override at the deepest matching scope wins.
///   Action policy:  per-rule from the rule's ActionType.
///   Validity:       ValidFrom/ValidTo filter applied before specificity sort.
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
        RuleEvaluationContext? evaluationContext,
        CancellationToken ct = default)
    {
        // 1. Pull every active override for this rule in the caller's sessions,
        //    then keep those whose scope matches the context.
        var sessionIds = scopeContext.LiveSessionId.HasValue
            ? new[] { scopeContext.LiveSessionId.Value, scopeContext.OrgSystemSessionId }
            : new[] { scopeContext.OrgSystemSessionId };

        // The validity window is inclusive at both ends, and a null ValidTo means open-ended.
        var asOf = scopeContext.AsOfDate;

        // Single round-trip; the matcher does the scope filtering in-memory.
        var raw = await _db.RuleOverrides
            .Where(o => o.SystemRuleId == rule.Id)
            .Where(o => sessionIds.Contains(o.SessionId))
            .Where(o => o.Applicable_ValidFrom <= asOf &&
                        (o.Applicable_ValidTo == null || o.Applicable_ValidTo >= asOf))
            .ToListAsync(ct);

        // Highest specificity first, ties broken by earliest CreatedAt, so matched[0] is the
        // deepest and oldest match.
        var matched = raw
            .Where(o => ScopeMatcher.Matches(o, scopeContext))
            .OrderByDescending(o => ScopeMatcher.SpecificityScore(o))
            .ThenBy(o => o.CreatedAt)
            .ToList();

        // Only reached when nothing matches; the base value then applies with no override id.
        if (matched.Count == 0)
        {
            // No overrides at any level — trivial base-rule result.
            return new RuleResolverResult(
                AppliedValue:        rule.ConfiguredValue,
                Status:              RuleApplyStatus.NoOverride,
                AppliedScope:        OverrideScope.Base,
                AppliedOverrideId:   null,
                SupersededOverrideIds: Array.Empty<Guid>(),
                DisabledBy:          null,
                Components:          null);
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
                "Rule {RuleId} disabled by override {OverrideId} at scope {Scope} (depth {Depth})",
                rule.Id, disabler.Id, disabler.ApplicableAtScope, ScopeMatcher.SpecificityScore(disabler));

            // On disable, every other matched override, whether enabled or not, is reported as
            // superseded.
            return new RuleResolverResult(
                AppliedValue:        rule.ConfiguredValue,
                Status:              RuleApplyStatus.Disabled,
                AppliedScope:        disabler.ApplicableAtScope,
                AppliedOverrideId:   disabler.Id,
                SupersededOverrideIds:
                    matched.Where(o => o.Id != disabler.Id).Select(o => o.Id).ToArray(),
                DisabledBy:          disabler.ApplicableAtScope,
                Components:          null);
        }

        // Non-empty here: if every match were disabled, the deepest one would have been a disabler
        // and returned above.
        var survivors = matched.Where(o => !o.IsDisabled).ToList();

        // 3. If ConfiguredValue is a LongText DSL payload, pull its conclusion type
        //    so typed parameter reads ($rule.param.name) cast downstream.
        Type? conclusionType = null;
        // A blank configured value skips parsing, leaving the conclusion type null.
        if (!string.IsNullOrWhiteSpace(rule.ConfiguredValue))
        {
            try
            {
                var (_, _, ct2) = _parser.ParseConfigurationWithTypes(rule.ConfiguredValue);
                conclusionType = ct2;
            }
            catch
            {
                // A configured value that does not parse as DSL is treated as having no declared
                // type, not as an error.
                conclusionType = null;
            }
        }

        var policy = InferCompositionPolicy(rule);

        // 4. Evaluate each surviving override's expression in isolation, then sort
        //    by scope specificity (most specific → least specific). Without this sort,
        //    ActionComposer.ReduceMostSpecific would just return matches[0] regardless
        //    of how the caller ordered them, so we centralize the contract here.
        var evaluatedMatches = new List<RuleOverrideMatch>(survivors.Count);
        foreach (var o in survivors)
        {
            // An empty replacement string is normalized to null, so downstream code tests only for
            // null.
            var parameterReference = string.IsNullOrEmpty(o.VariableReplacement)
                ? null
                : o.VariableReplacement;

            // Each surviving override carries its own expression; its evaluated
            // value is what flows into ActionComposer. If evaluation fails, the
            // base rule's configured value is used instead.
            object? perMatchValue;
            try
            {
                var (cond, _, _) = _parser.ParseConfigurationWithTypes(o.ExpressionValue);
                // The per-match value is the evaluated condition result, so for Or and And
                // policies it is typically a bool.
                var fires = _evaluator.Evaluate(cond, evaluationContext);
                perMatchValue = fires;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Override {OverrideId} expression failed to evaluate; falling back to base rule value",
                    o.Id);
                // A failure in one override falls back to the base value for that override only;
                // the others still evaluate.
                perMatchValue = rule.ConfiguredValue;
            }

            evaluatedMatches.Add(new RuleOverrideMatch(
                OverrideId:            o.Id,
                Scope:                 o.ApplicableAtScope,
                CompositionPolicy:     policy,
                UnderlyingRule:        rule,
                ParameterReference:    parameterReference,
                Expression:            evaluationContext is not null ? o.ExpressionValue : rule.ConfiguredValue,
                EvaluatedValue:        perMatchValue,
                DeclaredConclusionType: conclusionType));
        }

        // This orders by the match's own Specificity property so that ActionComposer's
        // MostSpecific reduction can take element 0.
        var sortedMatches = evaluatedMatches
            .OrderByDescending(m => m.Specificity)
            .ToList();

        // Single-match shortcut: no composition needed.
        if (sortedMatches.Count == 1)
        {
            var only = survivors[0];
            // A non-blank variable replacement marks the result as bounded rather than a plain
            // override.
            var isCustom = !string.IsNullOrWhiteSpace(only.VariableReplacement);
            return new RuleResolverResult(
                AppliedValue:        sortedMatches[0].EvaluatedValue,
                Status:              isCustom
                                        ? RuleApplyStatus.OverrideAppliedBounded
                                        : RuleApplyStatus.OverrideApplied,
                AppliedScope:        only.ApplicableAtScope,
                AppliedOverrideId:   only.Id,
                SupersededOverrideIds: Array.Empty<Guid>(),
                DisabledBy:          null,
                Components:          [sortedMatches[0]]);
        }

        // Compose only sees two or more matches here, so its empty-input check cannot fire from
        // this path.
        var composed = ActionComposer.Compose(policy, sortedMatches);
        // Every survivor except the first sorted match is reported as superseded, even under Or,
        // Min or AllFire, where their values still feed the result.
        var supersededIds = survivors
            .Where(o => o.Id != sortedMatches[0].OverrideId)
            .Select(o => o.Id)
            .ToArray();

        _logger.LogDebug(
            "Rule {RuleId}: composed {Count} overrides via {Policy} -> {Value}",
            rule.Id, sortedMatches.Count, policy, composed);

        return new RuleResolverResult(
            AppliedValue:        composed,
            Status:              RuleApplyStatus.OverrideApplied,
            AppliedScope:        sortedMatches[0].Scope,
            AppliedOverrideId:   sortedMatches[0].OverrideId,
            SupersededOverrideIds: supersededIds,
            DisabledBy:          null,
            Components:          sortedMatches);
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
