/*
 * Holds the rule evaluator's built-in functions in three case-insensitive tables: plain functions
 * that see only their arguments, functions that also read a RuleEvaluationContext, and causal
 * functions that read a CausalEvaluationContext (Rng, sim time, era and host-supplied reader
 * delegates). Invoke looks a name up in the context-aware table and then the plain one, and
 * InvokeCausal looks in the causal table and then the plain one, so each path can reach the plain
 * functions but not the other path's table. IsKnown, GetArity and IsVariadic let a caller check a
 * call before invoking it. Arguments are coerced by ToDecimal, ToBool and ToDateTime, which fall
 * back to zero, false or a given time instead of throwing.
 */
using NorraTia.Application.CausalRules;
using NorraTia.Application.CausalRules.Evaluation;
using NorraTia.Application.Rules.Evaluation;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Rules;
using System.Globalization;
using System.Linq;

namespace NorraTia.Application.Rules.Evaluation;

/// <summary>
/// Static and stateless apart from the causal Rng, which belongs to the caller's context.
/// </summary>
public static class BuiltInFunctions
{
    // Resolves an id strictly against the named collection, matching either
    // the element's own id or its "id" property, so a lookup never falls
    // through into an unrelated collection.
    private static IStatefulElement LookupById(RuleEvaluationContext ctx, string collectionName, object id)
    {
        // The by-id entries pass ctx with a null-forgiving operator, so this check is what turns a
        // missing context into a null result.
        if (ctx is null || id is null) return null;
        // Ids are compared as text, so a numeric argument 7 matches an element whose id is "7".
        var idStr = id.ToString();
        var collection = ctx.ResolveCollection(collectionName);
        if (collection is null) return null;

        // If several elements match, the first one in the collection's order is returned.
        return collection.FirstOrDefault(e =>
            string.Equals(e.ElementId, idStr, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(e.GetProperty("id")?.ToString(), idStr, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Fixed-arity entries index args directly, so a call with too few arguments throws
    /// IndexOutOfRangeException here. Arity has to be checked against GetArity before Invoke.
    /// </summary>
    private static readonly Dictionary<string, Func<object[], object>> Functions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["ABS"] = args => Math.Abs(ToDecimal(args[0])),
            ["MIN"] = args => Math.Min(ToDecimal(args[0]), ToDecimal(args[1])),
            ["MAX"] = args => Math.Max(ToDecimal(args[0]), ToDecimal(args[1])),
            ["CLAMP"] = args => Math.Clamp(ToDecimal(args[0]), ToDecimal(args[1]), ToDecimal(args[2])),
            ["CEIL"] = args => Math.Ceiling(ToDecimal(args[0])),
            ["FLOOR"] = args => Math.Floor(ToDecimal(args[0])),

            ["most_restrictive_speed"] = args =>
                args.Length == 0 ? 0m : args.Select(ToDecimal).Min(),
            ["any_true"] = args => args.Any(ToBool),
            ["now"] = _ => DateTime.UtcNow,

            // No calendar is configured here, so these always report false.
            ["between_dates"] = _ => false,
            ["between_times"] = _ => false,

            ["signal_to_step"] = args => MapSignalToStep(args[0]?.ToString()?.ToLowerInvariant()),

            // Returning null (rather than faking a plausible-looking
            // answer) makes any rule that depends on these functions
            // evaluate to "undefined" instead of silently approving a move.
            ["stopping_distance"] = _ => null,
            ["stopping_distance_to"] = _ => null,
            ["distance_to"] = _ => null,
            ["distance_to_red_signal"] = _ => null,
            ["projected_position"] = _ => null,
            ["projected_intersect"] = _ => null,
            ["approach_turnouts_aligned"] = _ => null,
            ["ahead_train"] = _ => null,
            ["behind_train"] = _ => null,
            ["headway"] = _ => null,
            ["braking_step_limit"] = _ => null,
            ["would_collide"] = _ => null,
        };

    /// <summary>
    /// The context can be null when the two-argument Invoke is used, so each entry must handle a
    /// missing context itself.
    /// </summary>
    private static readonly Dictionary<string, Func<object[], RuleEvaluationContext, object>> ContextAware =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["safe_headway_for_speed"] = (args, _) =>
            {
                var mph = ToDecimal(args[0]);
                // For example, 10 mph gives 50 + 10 × 10 = 150. Zero or a negative speed gives
                // 100, and 1 mph gives 51.
                return mph <= 0m ? 100m : 50m + mph * mph;
            },
            // Counts the trains whose current block matches the given block id.
            ["count_in_block"] = (args, ctx) =>
            {
                // Returns the integer 0 rather than null when there is no context or block id, so
                // the count is always numeric.
                if (ctx is null || args[0] is null) return 0;
                var blockId = args[0]!.ToString();
                var trains = ctx.ResolveCollection("trains");
                if (trains is null) return 0;
                // Both property spellings are accepted. A train matching on either one is still
                // counted once, because Count tests each element once.
                return trains.Count(t =>
                    string.Equals(t.GetProperty("current_block_id")?.ToString(), blockId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(t.GetProperty("currentBlock")?.ToString(), blockId, StringComparison.OrdinalIgnoreCase));
            },
            ["protecting_signal"] = (args, ctx) =>
            {
                // The argument must be an element, not an id string. Passing a bare id returns
                // null.
                if (ctx is null || args[0] is not IStatefulElement block) return null;
                // The train-style block properties are tried first, so passing a train finds the
                // block it occupies. A block element falls through to its "id" property and then
                // to ElementId.
                var blockId = block.GetProperty("current_block_id")?.ToString()
                              ?? block.GetProperty("currentBlock")?.ToString()
                              ?? block.GetProperty("id")?.ToString()
                              ?? block.ElementId;
                if (string.IsNullOrEmpty(blockId)) return null;
                var signals = ctx.ResolveCollection("signals");
                if (signals is null) return null;
                // The first signal that protects the block is returned, or null if none does.
                return signals.FirstOrDefault(s =>
                    string.Equals(s.GetProperty("protecting_block_id")?.ToString(), blockId, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(s.GetProperty("protectsBlock")?.ToString(), blockId, StringComparison.OrdinalIgnoreCase));
            },

            ["block_by_id"] = (args, ctx) => LookupById(ctx!, "blocks", args[0]),
            ["signal_by_id"] = (args, ctx) => LookupById(ctx!, "signals", args[0]),
            ["turnout_by_id"] = (args, ctx) => LookupById(ctx!, "turnouts", args[0]),
            ["route_by_id"] = (args, ctx) => LookupById(ctx!, "routes", args[0]),
        };

    /// <summary>
    /// True for names in any of the three tables. A name that is only causal still throws in
    /// Invoke, and a context-aware name throws in InvokeCausal.
    /// </summary>
    public static bool IsKnown(string name) =>
        Functions.ContainsKey(name) || ContextAware.ContainsKey(name) || CausalContextAware.ContainsKey(name);

    /// <summary>
    /// Returns a copy of the key list, so callers cannot change the table through it.
    /// </summary>
    public static IReadOnlyList<string> GetCausalBuiltInNames() => CausalContextAware.Keys.ToList();

    public static bool IsVariadic(string name) => Variadic.Contains(name);

    /// <summary>
    /// Matching on the upper-cased name makes lookup case-insensitive, e.g. "weightedChoice"
    /// becomes "WEIGHTEDCHOICE" and gives -1. Unknown names also give -1, so callers need IsKnown
    /// or IsVariadic to tell them apart from variadic ones.
    /// </summary>
    public static int GetArity(string name) => name.ToUpperInvariant() switch
    {
        "ABS" or "CEIL" or "FLOOR" => 1,
        "MIN" or "MAX" => 2,
        "CLAMP" => 3,
        "MOST_RESTRICTIVE_SPEED" or "ANY_TRUE" => -1,
        "NOW" => 0,
        "BETWEEN_DATES" or "BETWEEN_TIMES" => 2,
        "SIGNAL_TO_STEP" => 1,
        "STOPPING_DISTANCE" => 1,
        "STOPPING_DISTANCE_TO" => 2,
        "DISTANCE_TO" => 2,
        "DISTANCE_TO_RED_SIGNAL" => 1,
        "PROJECTED_POSITION" => 2,
        "PROJECTED_INTERSECT" => 3,
        "APPROACH_TURNOUTS_ALIGNED" => 2,
        "AHEAD_TRAIN" => 2,
        "BEHIND_TRAIN" => 2,
        "HEADWAY" => 2,
        "SAFE_HEADWAY_FOR_SPEED" => 1,
        "COUNT_IN_BLOCK" => 1,
        "PROTECTING_SIGNAL" => 1,
        "TURNOUT_BY_ID" or "BLOCK_BY_ID" or "ROUTE_BY_ID" or "SIGNAL_BY_ID" => 1,
        "RANDOMTRIGGER" => 1,
        "WEIGHTEDCHOICE" => -1,
        "GAUSSIANNOISE" or "UNIFORMRANDOM" => 2,
        "ACCUMULATOR" => 1,
        "ROLLINGWINDOW" or "ACCUMULATORDELTA" or "ACCUMULATORPERCENTILE" => 2,
        "ERAPARAMETER" => 1,
        "ERATRANSITION" => 2,
        "BRIDGESTATE" => 1,
        "BRIDGEROLLUP" => 2,
        "SIMMONTH" or "SIMFISCALYEAR" or "SIMQUARTER" => 0,
        "DAYSSINCE" => 1,
        _ => -1,
    };

    /// <summary>
    /// Passes a null context. Context-aware entries then return 0 or null instead of reading
    /// collections.
    /// </summary>
    public static object Invoke(string name, object[] args) => Invoke(name, args, null);

    public static object Invoke(string name, object[] args, RuleEvaluationContext context)
    {
        // The context-aware table is checked first. In the shown tables no name appears in both,
        // so the order decides nothing yet.
        if (ContextAware.TryGetValue(name, out var ctxFn)) return ctxFn(args, context);
        if (Functions.TryGetValue(name, out var fn)) return fn(args);
        throw new InvalidOperationException($"Unknown function: {name}");
    }

    // Mirrors the non-causal Invoke above, but exposes the causal context
    // (Rng and the host-supplied delegates) rather than the
    // RuleEvaluationContext it doesn't have.
    public static object? InvokeCausal(string name, object[] args, CausalEvaluationContext causalContext)
    {
        // Unlike Invoke, a null causal context fails at once, because causal entries dereference
        // it without checks.
        ArgumentNullException.ThrowIfNull(causalContext);
        if (CausalContextAware.TryGetValue(name, out var fn)) return fn(args, causalContext);
        if (Functions.TryGetValue(name, out var nonCausal)) return nonCausal(args);
        throw new InvalidOperationException($"Unknown function: {name}");
    }

    /// <summary>
    /// Null and unparseable values become 0. Strings are parsed with the current culture.
    /// Converting a double or float that is NaN, infinite or out of decimal range throws
    /// OverflowException.
    /// </summary>
    private static decimal ToDecimal(object? value) => value switch
    {
        int i => i,
        decimal d => d,
        long l => l,
        double db => (decimal)db,
        float f => (decimal)f,
        null => 0m,
        _ => decimal.TryParse(value.ToString(), out var p) ? p : 0m,
    };

    /// <summary>
    /// Only a bool or the text "true" (case-insensitive) counts as true. Numbers such as 1 give
    /// false.
    /// </summary>
    private static bool ToBool(object? value) =>
        value is bool b ? b : (value is not null && bool.TryParse(value.ToString(), out var p) && p);

    /// <summary>
    /// These entries dereference ctx freely; InvokeCausal guarantees it is not null.
    /// </summary>
    private static readonly Dictionary<string, Func<object[], CausalEvaluationContext, object?>> CausalContextAware =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // randomTrigger(p): true with probability p (0..1).
            ["randomTrigger"] = (args, ctx) =>
            {
                var p = (double)ToDecimal(args[0]);
                // Probabilities at or outside the 0–1 range return without drawing from Rng. This
                // keeps the draw sequence of a seeded generator unchanged for those calls.
                if (p <= 0) return false;
                if (p >= 1) return true;
                return ctx.Rng.NextDouble() < p;
            },

            // weightedChoice(w1, v1, w2, v2, ...).
            ["weightedChoice"] = (args, ctx) =>
            {
                var pairs = new List<(decimal w, object? v)>();
                // A trailing weight with no value is ignored, and pairs with zero or negative
                // weight are dropped.
                for (var i = 0; i + 1 < args.Length; i += 2)
                {
                    var w = ToDecimal(args[i]);
                    if (w > 0) pairs.Add((w, args[i + 1]));
                }
                if (pairs.Count == 0) return null;
                var total = pairs.Sum(pr => pr.w);
                // For example, weights 1 and 3 give a total of 4. A roll of 2.5 passes the first
                // pair (acc 1) and returns the second value (acc 4).
                var roll = (decimal)ctx.Rng.NextDouble() * total;
                var acc = 0m;
                foreach (var (w, v) in pairs)
                {
                    acc += w;
                    if (roll <= acc) return v;
                }
                // Reached only if rounding leaves roll above the final running sum; the last value
                // is returned then.
                return pairs[^1].v;
            },

            // gaussianNoise(mean, stddev) via Box-Muller.
            ["gaussianNoise"] = (args, ctx) =>
            {
                var mean = (double)ToDecimal(args[0]);
                var stddev = (double)ToDecimal(args[1]);
                // A zero or negative spread returns the mean without drawing.
                if (stddev <= 0) return (decimal)mean;
                // NextDouble lies in [0, 1), so 1 minus it lies in (0, 1] and Log(u1) is never
                // taken of zero.
                var u1 = 1.0 - ctx.Rng.NextDouble();
                var u2 = 1.0 - ctx.Rng.NextDouble();
                var standardNormal = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
                return (decimal)(mean + stddev * standardNormal);
            },

            // uniformRandom(min, max).
            ["uniformRandom"] = (args, ctx) =>
            {
                var min = ToDecimal(args[0]);
                var max = ToDecimal(args[1]);
                // Reversed bounds are swapped, so uniformRandom(10, 2) samples from [2, 10).
                if (max < min) (min, max) = (max, min);
                if (max == min) return min;
                return min + (decimal)ctx.Rng.NextDouble() * (max - min);
            },

            // accumulator/accumulatorDelta/rollingWindow/accumulatorPercentile —
            // the host owns the values; this is just the lookup shape.
            ["accumulator"] = (args, ctx) => ctx.AccumulatorReader(KeyArg(args, 0)),
            ["accumulatorDelta"] = (args, ctx) => ctx.AccumulatorDeltaReader(KeyArg(args, 0), ToDateTime(args[1], ctx.SimTimeUtc)),
            ["rollingWindow"] = (args, ctx) => ctx.RollingWindowReader(KeyArg(args, 0), (int)ToDecimal(args[1])),
            ["accumulatorPercentile"] = (args, ctx) => ctx.AccumulatorPercentileReader(KeyArg(args, 0), ToDecimal(args[1])),

            ["eraParameter"] = (args, ctx) => EraParameter(ctx.Era, args[0]?.ToString()),
            ["eraTransition"] = (args, ctx) => (object?)EraTransition(ctx.Era, args[0]?.ToString(), args[1]?.ToString()),

            ["bridgeState"] = (args, ctx) => ctx.BridgeStateReader(ParseBridgeKind(args[0])),
            ["bridgeRollup"] = (args, ctx) => ctx.BridgeRollupReader(ParseBridgeKind(args[0]), (int)ToDecimal(args[1])),

            ["simMonth"] = (_, ctx) => (object?)ctx.SimTimeUtc.Month,
            ["simQuarter"] = (_, ctx) => (object?)(((ctx.SimTimeUtc.Month - 1) / 3) + 1),
            ["simFiscalYear"] = (_, ctx) => (object?)FiscalYear(ctx.Era, ctx.SimTimeUtc),
            ["daysSince"] = (args, ctx) => (object?)(int)Math.Floor((ctx.SimTimeUtc - ToDateTime(args[0], ctx.SimTimeUtc)).TotalDays),
        };

    /// <summary>
    /// An index past the end or a null argument both give the empty string.
    /// </summary>
    private static string KeyArg(object[] args, int index) => args.Length > index ? args[index]?.ToString() ?? string.Empty : string.Empty;

    private static DateTime ToDateTime(object? value, DateTime fallback)
    {
        return value switch
        {
            DateTime d => d,
            DateTimeOffset dto => dto.UtcDateTime,
            null => fallback,
            _ => DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : fallback,
        };
    }

    /// <summary>
    /// Unrecognised input gives default(BridgeKind), the member with value 0.
    /// </summary>
    private static BridgeKind ParseBridgeKind(object? value) => value switch
    {
        BridgeKind bk => bk,
        int i when Enum.IsDefined(typeof(BridgeKind), i) => (BridgeKind)i,
        _ => Enum.TryParse<BridgeKind>(value?.ToString(), ignoreCase: true, out var bk) ? bk : default,
    };

    // NULL for a name eraParameter doesn't define, rather than throwing —
    // consistent with how the rest of these functions signal "not in
    // scope here" instead of failing the whole rule.
    private static object? EraParameter(RailroadEra era, string? name)
    {
        // Null, empty or blank names return null before the era range is read.
        if (string.IsNullOrWhiteSpace(name)) return null;
        var (startYear, endYear) = era.GetYearRange();
        // Names are trimmed and lower-cased, and both the snake_case and the run-together
        // spellings are accepted.
        return (name.Trim().ToLowerInvariant()) switch
        {
            "start_year" or "startyear" => startYear,
            "end_year" or "endyear" => endYear ?? DateTime.UtcNow.Year,
            "era_ordinal" or "eraordinal" => (int)era,

            "maintenance_cost_factor" => era switch
            {
                RailroadEra.REVOLUTIONARY => 1.6m,
                RailroadEra.EARLY_NATIONAL => 1.4m,
                RailroadEra.TRANSITIONAL => 1.2m,
                RailroadEra.PROGRESSIVE => 1.0m,
                RailroadEra.MODERN => 0.9m,
                _ => 1.0m,
            },
            "inspection_interval_days" => era switch
            {
                RailroadEra.REVOLUTIONARY => 1m,
                RailroadEra.EARLY_NATIONAL => 7m,
                RailroadEra.TRANSITIONAL => 30m,
                RailroadEra.PROGRESSIVE => 90m,
                RailroadEra.MODERN => 92m,
                _ => 90m,
            },
            "reliability_factor" => era switch
            {
                RailroadEra.REVOLUTIONARY => 0.7m,
                RailroadEra.EARLY_NATIONAL => 0.8m,
                RailroadEra.TRANSITIONAL => 0.9m,
                RailroadEra.PROGRESSIVE => 0.97m,
                RailroadEra.MODERN => 0.99m,
                _ => 0.95m,
            },
            _ => null,
        };
    }

    private static bool EraTransition(RailroadEra era, string fromEra, string toEra)
    {
        // Either endpoint failing to parse gives false. The "from" era only sets the direction:
        // ascending tests whether the current era has reached "to", descending tests whether it
        // has fallen to it.
        if (!TryParseEra(fromEra, out var from) || !TryParseEra(toEra, out var to)) return false;
        var e = (int)era;
        return from <= to ? e >= (int)to : e <= (int)to;
    }

    private static bool TryParseEra(string value, out RailroadEra era)
    {
        // A numeric string is accepted only if it names a defined member.
        if (int.TryParse(value, out var i) && Enum.IsDefined(typeof(RailroadEra), i))
        {
            era = (RailroadEra)i;
            return true;
        }
        // Enum.TryParse also accepts undefined numbers and flag combinations, so IsDefined rejects
        // those.
        return Enum.TryParse(value, ignoreCase: true, out era) && Enum.IsDefined(typeof(RailroadEra), era);
    }

    // The simulated calendar year, clamped to stay inside the era's own
    // year range rather than drifting past it.
    private static int FiscalYear(RailroadEra era, DateTime simTime)
    {
        // A year before the era's start is raised to the start year. A year after the end is
        // lowered to the end year, unless the era is open-ended.
        var (startYear, endYear) = era.GetYearRange();
        var fiscalYear = simTime.Year;
        if (fiscalYear < startYear) return startYear;
        if (endYear.HasValue && fiscalYear > endYear.Value) return endYear.Value;
        return fiscalYear;
    }

    /// <summary>
    /// The caller lower-cases the aspect first. Null or an unlisted aspect maps to 64, and
    /// "restricting" maps to the same 32 as "approach".
    /// </summary>
    private static int MapSignalToStep(string? aspect) => aspect switch
    {
        "stop" or "r" => 0,
        "approach" or "y" => 32,
        "approach_medium" => 48,
        "approach_diverging" => 40,
        "diverging_clear" => 64,
        "clear" or "g" => 128,
        "restricting" => 32,
        _ => 64,
    };

    // Functions whose arity is "any number of arguments" — see GetArity/IsVariadic.
    private static readonly HashSet<string> Variadic = new(StringComparer.OrdinalIgnoreCase)
    {
        "most_restrictive_speed",
        "any_true",
        "weightedChoice",
    };
}
