/*
 * Builds grounding text from the database for one system rulebook: its citation, edition, era and
 * jurisdiction, then one line per live rule. Both queries bypass global query filters and change
 * tracking. An unknown rulebook id gives a payload with only a note.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Services.Webb.Grounding;

public sealed class RulebookStateProvider : IGroundingSourceProvider
{
    private const int MaxRules = 500;
    private readonly IApplicationDbContext _ctx;

    public RulebookStateProvider(IApplicationDbContext ctx)
    {
        _ctx = ctx;
    }

    public string TierKey => "db_state";

    public async Task<GroundingPayload> GatherAsync(GroundingContext ctx, CancellationToken ct)
    {
        var rulebook = await _ctx.SystemRulebooks
            .IgnoreQueryFilters()
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == ctx.SystemRulebookId, ct);

        if (rulebook is null)
            return new GroundingPayload(TierKey, "(no rulebook found in DB)", []);

        // A live rule has no end date, is active and is not soft-deleted; rules come back ordered
        // by RuleNumber, with at most MaxRules read.
        var rules = await _ctx.SystemRules
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(r => r.SystemRulebookId == ctx.SystemRulebookId
                     && r.EffectiveTo == null
                     && r.IsActive
                     && r.DeletedAt == null)
            .OrderBy(r => r.RuleNumber)
            .Take(MaxRules)
            .ToListAsync(ct);

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"## Current rulebook state: {rulebook.Citation}");
        sb.AppendLine($"Edition: {rulebook.Edition} (era={rulebook.Era}, jurisdiction={rulebook.Jurisdiction})");
        // Reaching the cap is the only sign that more rules exist, so a rulebook with exactly 500
        // live rules is also labelled truncated.
        sb.AppendLine($"Total active rules returned: {rules.Count}{(rules.Count >= MaxRules ? " (truncated)" : string.Empty)}");
        sb.AppendLine();

        foreach (var r in rules)
        {
            sb.AppendLine($"- {r.RuleNumber}: {r.Name} (trigger={r.TriggerType}, action={r.ActionType})");
        }

        return new GroundingPayload(TierKey, sb.ToString(), []);
    }
}
