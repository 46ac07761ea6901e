/*
 * Returns the active Event-kind causal rules whose trigger spec lists the signal's event type. The
 * payload must be a non-empty string; rules are loaded by kind and status, then each rule's JSON
 * spec is parsed in memory and its "eventTypes" array is scanned for an exact, case-sensitive
 * match.
 */
using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.CausalRules.Triggers;

/// <summary>
/// Resolves Event-kind rule candidates by scanning the tenant's CausalRules, filtering on TriggerKind=Event +
/// Status=Active, and matching each rule's trigger_spec_json eventTypes list against the incoming event type.
/// </summary>
public sealed class EventTriggerHandler : ITriggerHandler
{
    private readonly IApplicationDbContext _db;

    public EventTriggerHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public TriggerKind Kind => TriggerKind.Event;

    public async Task<IReadOnlyList<CausalRule>> ResolveCandidatesAsync(TriggerSignal signal, CancellationToken ct = default)
    {
        // A payload that is not a string, or is empty, returns no candidates without querying the
        // database.
        if (signal.Payload is not string incomingEventType || string.IsNullOrEmpty(incomingEventType))
            return Array.Empty<CausalRule>();

        var candidates = await _db.CausalRules
            .Where(r => r.TriggerKind == TriggerKind.Event && r.Status == CausalRuleStatus.Active)
            .ToListAsync(ct);

        // Matching runs in memory after the query, since Matches parses each rule's JSON.
        return candidates
            .Where(r => Matches(r, incomingEventType))
            .ToArray();
    }

    private static bool Matches(CausalRule rule, string incomingEventType)
    {
        try
        {
            using var doc = JsonDocument.Parse(rule.TriggerSpecJson);
            if (!doc.RootElement.TryGetProperty("eventTypes", out var arr) || arr.ValueKind != JsonValueKind.Array)
                return false;

            foreach (var el in arr.EnumerateArray())
            {
                // Non-string entries are skipped, and the ordinal comparison means "Arrived" does
                // not match "arrived".
                if (el.ValueKind == JsonValueKind.String &&
                    string.Equals(el.GetString(), incomingEventType, StringComparison.Ordinal))
                    return true;
            }
        }
        catch (JsonException)
        {
            // A malformed spec counts as no match, so it doesn't fail resolution for the other
            // rules.
            return false;
        }

        return false;
    }
}
