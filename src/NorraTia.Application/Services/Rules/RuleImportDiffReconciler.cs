using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Rules;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Rules;

/// <summary>
/// Sorts each rule of an incoming bundle against the rulebook's current rules (those with no end
/// date) by rule number: new numbers are Add, missing ones Retire, a changed name, description,
/// condition or window is Supersede, the rest KeepActive.
/// </summary>
public sealed class RuleImportDiffReconciler : IRuleImportDiffReconciler
{
    private readonly IApplicationDbContext _context;

    public RuleImportDiffReconciler(IApplicationDbContext context) => _context = context;

    public async Task<IReadOnlyList<RuleDiffEntryDto>> ReconcileAsync(Guid systemRulebookId, RulebookBundleDto bundle, CancellationToken ct)
    {
        // Only open rules, those with no end date, are compared. Several open rules with one
        // number keep only the first.
        var current = (await _context.SystemRules.AsNoTracking()
                .Where(r => r.SystemRulebookId == systemRulebookId && r.EffectiveTo == null)
                .ToListAsync(ct))
            .GroupBy(r => r.RuleNumber).ToDictionary(g => g.Key, g => g.First());
        // Duplicate incoming numbers keep only the first rule.
        var incoming = bundle.Rules.GroupBy(r => r.RuleNumber).ToDictionary(g => g.Key, g => g.First());
        var entries = new List<RuleDiffEntryDto>();

        foreach (var (number, rule) in incoming)
        {
            current.TryGetValue(number, out var old);
            // Name and description use ordinal equality, so a change of case alone is a Supersede.
            var bucket = old is null ? RuleDiffBucket.Add
                : old.Name != rule.Name || old.Description != rule.Description
                  || old.ConditionExpressionText != rule.ConditionExpressionText?.Trim()
                  || old.EffectiveFrom != rule.EffectiveFrom || old.EffectiveTo != rule.EffectiveTo
                    ? RuleDiffBucket.Supersede : RuleDiffBucket.KeepActive;
            entries.Add(new RuleDiffEntryDto(number, bucket,
                old?.Name, rule.Name, old?.Description, rule.Description,
                old?.ConditionExpressionText, rule.ConditionExpressionText,
                old?.EffectiveFrom, rule.EffectiveFrom, old?.EffectiveTo, rule.EffectiveTo,
                bucket switch { RuleDiffBucket.Add => "Add", RuleDiffBucket.Supersede => "Supersedes", _ => "Keep" },
                null, null, Array.Empty<RuleValidationIssueDto>()));
        }
        // Open rules whose number the bundle lacks are retired.
        foreach (var (number, old) in current.Where(c => !incoming.ContainsKey(c.Key)))
            entries.Add(new RuleDiffEntryDto(number, RuleDiffBucket.Retire,
                old.Name, null, old.Description, null, old.ConditionExpressionText, null,
                old.EffectiveFrom, null, old.EffectiveTo, null, "Retire", null, null, Array.Empty<RuleValidationIssueDto>()));
        // Ordinal order sorts "10" before "2".
        return entries.OrderBy(e => e.RuleNumber, StringComparer.Ordinal).ToList();
    }
}
