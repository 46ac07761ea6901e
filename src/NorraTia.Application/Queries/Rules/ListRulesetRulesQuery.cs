/*
 * Reads the rules of one ruleset from the database and returns them as DTOs. The query record
 * carries the ruleset id and an inactive-rules flag. The handler builds an untracked EF Core
 * query, filters by ruleset, soft deletion and optionally activity, sorts it, and projects each
 * row to RulesetRuleDto.
 */
namespace NorraTia.Application.Queries.Rules;

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Rules;
using NorraTia.SharedKernel;

/// <summary>
/// Lists the Rules attached to a versioned Ruleset (SystemRulebook).
/// </summary>
public sealed record ListRulesetRulesQuery : IQuery<IReadOnlyList<RulesetRuleDto>>
{
    public Guid RulesetId { get; init; }
    public Guid OrganizationId { get; init; }
    public bool IncludeInactive { get; init; }
}

public sealed class ListRulesetRulesQueryHandler
    : IQueryHandler<ListRulesetRulesQuery, IReadOnlyList<RulesetRuleDto>>
{
    private readonly IApplicationDbContext _db;

    public ListRulesetRulesQueryHandler(IApplicationDbContext db) => _db = db;

    public async Task<IReadOnlyList<RulesetRuleDto>> HandleAsync(
        ListRulesetRulesQuery query,
        CancellationToken ct = default)
    {
        // Global query filters are bypassed, so soft-deleted rows are excluded here by the
        // DeletedAt check instead.
        var q = _db.SystemRules
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(r => r.SystemRulebookId == query.RulesetId && r.DeletedAt == null);

        // IncludeInactive defaults to false, so by default only active rules are returned.
        if (!query.IncludeInactive)
        {
            q = q.Where(r => r.IsActive);
        }

        // Id breaks ties between equal rule numbers so the order is stable. An unknown ruleset
        // yields an empty list.
        return await q
            .OrderBy(r => r.RuleNumber)
            .ThenBy(r => r.Id)
            .Select(r => new RulesetRuleDto
            {
                Id = r.Id,
                SystemRulebookId = r.SystemRulebookId,
                RuleNumber = r.RuleNumber,
                Name = r.Name,
                Description = r.Description,
                TriggerType = r.TriggerType,
                ActionType = r.ActionType,
                Priority = r.Priority,
                IsActive = r.IsActive,
                ConditionExpressionText = r.ConditionExpressionText,
                ActionParamsJson = r.ActionParamsJson,
                AppliesToJson = r.AppliesToJson,
                EffectiveFrom = r.EffectiveFrom,
                EffectiveTo = r.EffectiveTo,
            })
            .ToListAsync(ct);
    }
}
