using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.CausalRules.Triggers;

/// <summary>
/// Resolves when an upstream rule (by Slug) completes with the required end
/// (spec §3.2 / §3.5 cross-rule triggers). The rule's trigger_spec_json holds
/// <c>{ "upstreamRuleSlug": "&lt;slug&gt;", "upstreamCompletionKind": "AcknowledgedCompleted" | "FailedSafe" | "AnyEnd" }</c>.
/// </summary>
public sealed class CrossRuleTriggerHandler : ITriggerHandler
{
    private readonly IApplicationDbContext _db;

    public CrossRuleTriggerHandler(IApplicationDbContext db)
    {
        _db = db;
    }

    public TriggerKind Kind => TriggerKind.CrossRule;

    public async Task<IReadOnlyList<CausalRule>> ResolveCandidatesAsync(TriggerSignal signal, CancellationToken ct = default)
    {
        // The signal's Payload is a CrossRulePayload (UpstreamSlug, CompletionKind); we then
        // walk every active CrossRule rule and match any whose trigger_spec_json references
        // that upstream rule + completion combination.
        if (signal.Payload is not CrossRulePayload payload)
            return Array.Empty<CausalRule>();

        var candidates = await _db.CausalRules
            .Where(r => r.TriggerKind == TriggerKind.CrossRule && r.Status == CausalRuleStatus.Active)
            .ToListAsync(ct);

        // Rules with matching JSON but a different slug or completion are dropped; the result is a
        // copy, not the tracked query.
        return candidates.Where(r => MatchesUpstream(r, payload)).ToArray();
    }

    private static bool MatchesUpstream(CausalRule rule, CrossRulePayload payload)
    {
        try
        {
            using var doc = JsonDocument.Parse(rule.TriggerSpecJson);
            if (!doc.RootElement.TryGetProperty("upstreamRuleSlug", out var slugEl) ||
                slugEl.ValueKind != JsonValueKind.String)
                return false;

            // Slug matching is ordinal and case-sensitive, so "Yard-A" and "yard-a" are different
            // upstream rules.
            var matches_slug = string.Equals(slugEl.GetString(), payload.UpstreamSlug, StringComparison.Ordinal);
            // A missing or non-string completion kind means "AnyEnd", which matches every
            // completion of the named upstream rule.
            var completion = doc.RootElement.TryGetProperty("upstreamCompletionKind", out var kindEl) &&
                             kindEl.ValueKind == JsonValueKind.String
                ? kindEl.GetString()
                : "AnyEnd";

            // Completion kinds other than "AnyEnd" must equal the payload's kind exactly
            // (ordinal); an unknown kind never matches.
            return matches_slug && (completion == "AnyEnd" || completion == payload.CompletionKind);
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
