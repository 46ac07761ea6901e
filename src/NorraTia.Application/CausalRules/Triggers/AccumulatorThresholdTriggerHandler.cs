using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.CausalRules.Triggers;

/// <summary>
/// Resolves when a tracked accumulator's balance crosses a threshold (spec §3.5). The rule's
/// trigger_spec_json holds <c>{ "accumulatorKey": "&lt;key&gt;", "threshold": 100, "direction":
/// "Above"|"Below" }</c>. The handler reads the live balance through <see cref="IAccumulatorStateService"/>
/// and fires when it crosses in the direction the rule subscribed to. The signal context (entity /
/// layout / carrier) narrows the key to the entity the rule lives on; if the signal
/// doesn't carry one, the rule was authored against the network and reads the Network scope.
/// </summary>
public sealed class AccumulatorThresholdTriggerHandler : ITriggerHandler
{
    private readonly IApplicationDbContext _db;
    private readonly IAccumulatorStateService _accumulators;

    public AccumulatorThresholdTriggerHandler(IApplicationDbContext db, IAccumulatorStateService accumulators)
    {
        _db = db;
        _accumulators = accumulators;
    }

    public TriggerKind Kind => TriggerKind.AccumulatorThreshold;

    public async Task<IReadOnlyList<CausalRule>> ResolveCandidatesAsync(TriggerSignal signal, CancellationToken ct = default)
    {
        // The signal doesn't carry a single accumulator key — a signal can be the network or a
        // specific carrier; the rule names which accumulator (and at which threshold) it watches.
        // Fetch the threshold rules and let each one resolve its own key from the signal context.
        var rules = await _db.CausalRules
            .Where(r => r.TriggerKind == TriggerKind.AccumulatorThreshold && r.Status == CausalRuleStatus.Active)
            .ToListAsync(ct);

        var hits = new List<CausalRule>();
        foreach (var rule in rules)
        {
            // Rules are checked one at a time, so each rule's balance read finishes before the
            // next begins; a rule that does not cross is simply left out, and no rules give an
            // empty list.
            if (await CrossesAsync(rule, signal, ct)) hits.Add(rule);
        }

        return hits;
    }

    private async Task<bool> CrossesAsync(CausalRule rule, TriggerSignal signal, CancellationToken ct)
    {
        string accumulatorKeyName;
        decimal threshold;
        string direction;
        try
        {
            // Parsing happens per rule on every signal; a null or malformed spec ends up as no
            // crossing rather than an exception into the caller.
            using var doc = JsonDocument.Parse(rule.TriggerSpecJson);
            if (!doc.RootElement.TryGetProperty("accumulatorKey", out var keyEl) || keyEl.ValueKind != JsonValueKind.String)
                return false;

            accumulatorKeyName = keyEl.GetString()!;
            // A missing or non-numeric threshold falls back to 0, so such a rule with "Above"
            // fires on any positive balance.
            threshold = doc.RootElement.TryGetProperty("threshold", out var thEl) && thEl.ValueKind == JsonValueKind.Number
                ? thEl.GetDecimal()
                : 0m;
            // Direction defaults to "Above"; any other text, including a different casing such as
            // "above", never fires.
            direction = doc.RootElement.TryGetProperty("direction", out var dirEl) && dirEl.ValueKind == JsonValueKind.String
                ? dirEl.GetString()!
                : "Above";
        }
        catch (JsonException)
        {
            // Malformed trigger spec — never cross, the rule is mis-authored.
            return false;
        }

        var key = ResolveKey(signal, accumulatorKeyName);
        if (key is null) return false;

        var balance = await _accumulators.ReadAsync(key, ct);

        // Comparisons are strict: a balance exactly equal to the threshold fires in neither
        // direction, e.g. threshold 100 and balance 100.
        return direction switch
        {
            "Above" => balance > threshold,
            "Below" => balance < threshold,
            _ => false,
        };
    }

    private static AccumulatorKey? ResolveKey(TriggerSignal signal, string keyName)
    {
        // Scope precedence is entity, then layout, then carrier, then network; an empty Guid
        // counts as absent, and an entity id without an EntityType skips to the next scope.
        if (signal.EntityId is Guid id && id != Guid.Empty && signal.EntityType is { } type)
            return AccumulatorKey.Entity(type, id, keyName);
        if (signal.LayoutId is Guid layoutId && layoutId != Guid.Empty)
            return AccumulatorKey.Layout(layoutId, keyName);
        if (signal.CarrierId is Guid carrierId && carrierId != Guid.Empty)
            return AccumulatorKey.Carrier(carrierId, keyName);
        return AccumulatorKey.Network(keyName);
    }
}
