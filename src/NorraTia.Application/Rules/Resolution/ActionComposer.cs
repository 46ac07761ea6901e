namespace NorraTia.Application.Rules.Resolution;

/// <summary>
/// Pure function. Reduces a set of <see cref="RuleOverrideMatch"/>s under an
/// <see cref="ActionCompositionPolicy"/> to a single composed value.
///
/// Caller must short-circuit on empty sets and on Disabled matches before
/// invoking — the composer will throw on empty input rather than silently
/// returning a sentinel that masks a real wiring bug.
/// </summary>
public static class ActionComposer
{
    public static object? Compose(
        ActionCompositionPolicy policy,
        IReadOnlyList<RuleOverrideMatch> matches)
    {
        // An empty set has no Min or Max and no meaningful winner, so it fails loudly here rather
        // than yielding a default value.
        if (matches.Count == 0)
        {
            throw new InvalidOperationException(
                "ActionComposer requires at least one match. Caller must short-circuit before invoking.");
        }

        // The result type depends on the policy: double for Min and Max, bool for Or and And, the
        // raw value for MostSpecific, and a list for AllFire.
        return policy switch
        {
            ActionCompositionPolicy.Min         => ReduceMin(matches),
            ActionCompositionPolicy.Max         => ReduceMax(matches),
            ActionCompositionPolicy.Or          => ReduceOr(matches),
            ActionCompositionPolicy.And         => ReduceAnd(matches),
            ActionCompositionPolicy.MostSpecific => ReduceMostSpecific(matches),
            ActionCompositionPolicy.AllFire     => ReduceAllFire(matches),
            ActionCompositionPolicy.Custom      => throw new NotSupportedException(
                "Custom composition policy is reserved for future use; no provider implemented for v1."),
            _ => throw new ArgumentOutOfRangeException(nameof(policy), policy, "Unknown composition policy.")
        };
    }

    private static double ReduceMin(IReadOnlyList<RuleOverrideMatch> matches) =>
        matches.Select(m => ToDouble(m.EvaluatedValue, ActionCompositionPolicy.Min)).Min();

    private static double ReduceMax(IReadOnlyList<RuleOverrideMatch> matches) =>
        matches.Select(m => ToDouble(m.EvaluatedValue, ActionCompositionPolicy.Max)).Max();

    /// <summary>
    /// Any short-circuits on the first true, so values after it are never converted and cannot
    /// throw.
    /// </summary>
    private static bool ReduceOr(IReadOnlyList<RuleOverrideMatch> matches) =>
        matches.Any(m => ToBool(m.EvaluatedValue, ActionCompositionPolicy.Or));

    /// <summary>
    /// All short-circuits on the first false, so later values that are not boolean go unchecked.
    /// </summary>
    private static bool ReduceAnd(IReadOnlyList<RuleOverrideMatch> matches) =>
        matches.All(m => ToBool(m.EvaluatedValue, ActionCompositionPolicy.And));

    /// <summary>
    /// Caller passes matches sorted deepest-wins. The composer's contract: the
    /// first match IS the winner. Returning anything else here would be a
    /// caller bug, so we don't validate the sort order — we trust it.
    /// </summary>
    private static object? ReduceMostSpecific(IReadOnlyList<RuleOverrideMatch> matches) =>
        matches[0].EvaluatedValue;

    /// <summary>
    /// Caller passes matches sorted most-specific-first as a courtesy for logging order,
    /// but every match's value applies in its own domain so order doesn't matter for correctness.
    /// </summary>
    private static IReadOnlyList<object?> ReduceAllFire(IReadOnlyList<RuleOverrideMatch> matches) =>
        matches.Select(m => m.EvaluatedValue).ToList();

    private static double ToDouble(object? value, ActionCompositionPolicy policy)
    {
        // A null result is an error, not zero, because treating it as 0 would silently win every
        // Min reduction.
        if (value is null)
            throw new InvalidOperationException(
                $"{policy} composition requires numeric values; encountered null evaluation result.");

        // Known numeric types convert directly; anything else is parsed from its text, so a string
        // "25" becomes 25.0.
        return value switch
        {
            double d  => d,
            float f   => f,
            int i     => i,
            long l    => l,
            short s   => s,
            decimal m => (double)m,
            _ => double.TryParse(value.ToString(), out var parsed)
                    ? parsed
                    : throw new InvalidOperationException(
                        $"{policy} composition requires numeric values; got {value.GetType().Name}: {value}")
        };
    }

    private static bool ToBool(object? value, ActionCompositionPolicy policy)
    {
        if (value is null)
            throw new InvalidOperationException(
                $"{policy} composition requires boolean values; encountered null evaluation result.");

        // Non-bool values are accepted only if their text parses as a boolean, so "True" becomes
        // true and "yes" throws.
        return value switch
        {
            bool b => b,
            _ => bool.TryParse(value.ToString(), out var parsed)
                    ? parsed
                    : throw new InvalidOperationException(
                        $"{policy} composition requires boolean values; got {value.GetType().Name}: {value}")
        };
    }
}
