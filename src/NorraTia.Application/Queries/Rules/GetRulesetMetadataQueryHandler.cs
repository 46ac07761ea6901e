/*
 * Builds a metadata summary for one rulebook: fetches its descriptive columns, then counts its
 * non-deleted rules and the distinct layouts the requesting organization has bound to it, or
 * yields null if the rulebook is absent or soft-deleted.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Rules;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Rules;

public sealed class GetRulesetMetadataQueryHandler(IApplicationDbContext db)
    : IQueryHandler<GetRulesetMetadataQuery, RulesetMetadataDto?>
{
    public async Task<RulesetMetadataDto?> HandleAsync(GetRulesetMetadataQuery query, CancellationToken ct = default)
    {
        // Global query filters are switched off, so soft-deletion is checked by hand through
        // DeletedAt, and only the needed columns are projected.
        var r = await db.SystemRulebooks.IgnoreQueryFilters().AsNoTracking()
            .Where(r => r.Id == query.RulesetId && r.DeletedAt == null)
            .Select(r => new { r.Id, r.Name, r.Edition, r.Citation, r.Era, r.Jurisdiction, r.Publisher, r.AspectParadigm, r.Status, r.EffectiveFrom, r.EffectiveTo })
            .FirstOrDefaultAsync(ct);
        // Returning early skips both count queries for an unknown id.
        if (r is null) return null;

        var ruleCount = await db.SystemRules.IgnoreQueryFilters()
            .CountAsync(rl => rl.SystemRulebookId == query.RulesetId && rl.DeletedAt == null, ct);

        // Scoped to the query's organization, unlike the rule count; Distinct means two bindings
        // of the same layout count as 1.
        var boundLayoutCount = await db.LayoutRulesetBindings.IgnoreQueryFilters()
            .Where(b => b.SystemRulebookId == query.RulesetId && b.OrganizationId == query.OrganizationId && b.DeletedAt == null)
            .Select(b => b.LayoutId)
            .Distinct()
            .CountAsync(ct);

        return new RulesetMetadataDto
        {
            RulesetId = r.Id,
            Name = r.Name,
            Edition = r.Edition,
            Citation = r.Citation,
            Era = r.Era.ToString(),
            Jurisdiction = r.Jurisdiction,
            Publisher = r.Publisher,
            AspectParadigm = r.AspectParadigm.ToString(),
            Status = r.Status.ToString(),
            EffectiveFrom = r.EffectiveFrom,
            EffectiveTo = r.EffectiveTo,
            RuleCount = ruleCount,
            BoundLayoutCount = boundLayoutCount
        };
    }
}
