using System.Diagnostics.CodeAnalysis;
using NorraTia.Application.Rules.Parsing;

namespace NorraTia.Application.Rules.Resolution;

/// <summary>
/// The resolved answer from <see cref="IRuleResolver.Resolve{T}"/>. Carries enough context
/// that the resolver page can render "why did this value win?" without re-querying.
/// </summary>
public sealed record RuleResolverResult
{
    /// <summary>
    /// Selects which of the other properties carry data; the factory methods below are the only
    /// places that set them consistently.
    /// </summary>
    public required RuleResolverOutcome Outcome { get; init; }

    /// <summary>
    /// For <see cref="RuleResolverOutcome.Composed"/>, holds the composed value. For other
    /// outcomes, null. Cast based on <see cref="ParameterDefinition.ValueType"/>.
    /// </summary>
    public object? ComposedValue { get; init; }

    /// <summary>
    /// For <see cref="RuleResolverOutcome.Suppressed"/>, holds the reason from the disabling
    /// override. For other outcomes, null.
    /// </summary>
    public string? SuppressionReason { get; init; }

    /// <summary>
    /// Applicable matches in priority order (most specific first). Empty when
    /// <see cref="RuleResolverOutcome.NoMatch"/>.
    /// </summary>
    public IReadOnlyList<RuleOverrideMatch> Matches { get; init; } = Array.Empty<RuleOverrideMatch>();

    /// <summary>
    /// Which composition policy was used to combine Matches. Null for non-Composed outcomes.
    /// </summary>
    public ActionCompositionPolicy? ComposedVia { get; init; }

    /// <summary>
    /// Carries only the disabling match, so Matches has exactly one entry and ComposedValue and
    /// ComposedVia stay null.
    /// </summary>
    public static RuleResolverResult Suppressed(RuleOverrideMatch disablingMatch, string reason) =>
        new()
        {
            Outcome = RuleResolverOutcome.Suppressed,
            SuppressionReason = reason,
            Matches = [disablingMatch]
        };

    /// <summary>
    /// Matches is stored as given, so the caller must pass it already ordered most specific first.
    /// </summary>
    public static RuleResolverResult Composed(object composedValue, IReadOnlyList<RuleOverrideMatch> matches, ActionCompositionPolicy policy) =>
        new()
        {
            Outcome = RuleResolverOutcome.Composed,
            ComposedValue = composedValue,
            Matches = matches,
            ComposedVia = policy
        };

    /// <summary>
    /// Leaves Matches as the shared empty array and every nullable field null.
    /// </summary>
    public static RuleResolverResult NoMatch() =>
        new() { Outcome = RuleResolverOutcome.NoMatch };
}

/// <summary>
/// A single override that contributed to a resolution — surfaced in the resolver-detail page
/// so users see *which* layer/division/cell override fired and what value it carried.
/// </summary>
public sealed record RuleOverrideMatch
{
    public Guid? OverrideId { get; init; }
    /// <summary>
    /// Higher means more specific, e.g. a cell override for one element instance scores 50 + 7 =
    /// 57.
    /// </summary>
    public required int Specificity { get; init; }  // for ordering display
    public required string Expression { get; init; }  // the effective source expression
    public required object EvaluatedValue { get; init; }
    public bool IsDisabled { get; init; }
    /// <summary>
    /// Defaults to "default" when the match does not come from a stored override, which pairs with
    /// a null OverrideId.
    /// </summary>
    public string Source { get; init; } = "default";
}
