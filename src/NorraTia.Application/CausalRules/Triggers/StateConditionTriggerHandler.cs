using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using NorraTia.Application.Common;
using NorraTia.Application.CausalRules.BehaviorTree;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.CausalRules.Triggers;

/// <summary>
/// Resolves StateCondition-kind rule candidates: each Active rule's trigger_spec_json holds
/// <c>{ "condition": { "var": &lt;world-state-path&gt;, "equals": &lt;value&gt; } }</c> — a rule fires
/// when the current world-state value at <c>var</c> matches the rule's <c>equals</c>. The handler
/// reads through the <see cref="IWorldState"/> facade.
///
/// Comparison semantics:
///   - "equals": both sides compared as text, case-insensitive ordinal.
///   - Without "equals": lt / lte / gt / gte compare the value, coerced to decimal, against the threshold.
///   - A value that can't be coerced, or no matching operator: never matches.
/// Unparseable JSON returns no candidates rather than throwing into the host loop.
/// </summary>
public sealed class StateConditionTriggerHandler : ITriggerHandler
{
    private readonly IApplicationDbContext _db;
    private readonly IWorldState _worldState;

    public StateConditionTriggerHandler(IApplicationDbContext db, IWorldState worldState)
    {
        _db = db;
        _worldState = worldState;
    }

    public TriggerKind Kind => TriggerKind.StateCondition;

    public async Task<IReadOnlyList<CausalRule>> ResolveCandidatesAsync(TriggerSignal signal, CancellationToken ct = default)
    {
        var candidates = await _db.CausalRules
            .Where(r => r.TriggerKind == TriggerKind.StateCondition && r.Status == CausalRuleStatus.Active)
            .ToListAsync(ct);

        // The condition is read from live world state, not from the signal; every state-condition
        // rule is evaluated on every signal, whatever its payload.
        return candidates.Where(r => ConditionHolds(r, _worldState)).ToArray();
    }

    private static bool ConditionHolds(CausalRule rule, IWorldState worldState)
    {
        try
        {
            using var doc = JsonDocument.Parse(rule.TriggerSpecJson);

            // A spec lacking a string "var" path never matches.
            if (!doc.RootElement.TryGetProperty("condition", out var condition))
                return false;
            if (!condition.TryGetProperty("var", out var varEl) || varEl.ValueKind != JsonValueKind.String)
                return false;

            var path = varEl.GetString()!;
            var actual = worldState.Read(path);
            // When "equals" is present it takes precedence over every numeric operator. Both sides
            // compare as text; a JSON string compares without its quotes, so "Clear" equals the
            // state value clear.
            if (condition.TryGetProperty("equals", out var expectedEl))
                return string.Equals(actual?.ToString(), expectedEl.ToString(), StringComparison.OrdinalIgnoreCase);

            // No "equals" — numeric ops (lt/lte/gt/gte) against the value coerced to decimal.
            var value = ToDecimal(actual);
            // Missing or non-numeric state values never satisfy a numeric operator.
            if (value is null)
                return false;

            // Only the first operator present is used, in the order lt, lte, gt, gte; { "gt": 1,
            // "lt": 5 } checks lt alone.
            if (condition.TryGetProperty("lt", out var lt)) return value < lt.GetDecimal();
            if (condition.TryGetProperty("lte", out var lte)) return value <= lte.GetDecimal();
            if (condition.TryGetProperty("gt", out var gt)) return value > gt.GetDecimal();
            if (condition.TryGetProperty("gte", out var gte)) return value >= gte.GetDecimal();
        }
        catch (JsonException)
        {
        }

        // Reached when no operator is present or the JSON is malformed.
        return false;
    }

    /// <summary>
    /// Coerce common WorldState value shapes (decimal / int / long / double / float / numeric string)
    /// to decimal for numeric comparison. Anything else returns null.
    /// </summary>
    private static decimal? ToDecimal(object? value)
    {
        switch (value)
        {
            case null: return null;
            case decimal d: return d;
            case int i: return i;
            case long l: return l;
            // Out-of-range, NaN or infinite doubles and floats throw OverflowException here, which
            // is not caught.
            case double dbl: return (decimal)dbl;
            case float flt: return (decimal)flt;
            default:
                // Parsing uses the current culture, so a string like "1,5" may read differently
                // between hosts.
                return decimal.TryParse(value.ToString(), out var parsed) ? parsed : null;
        }
    }
}
