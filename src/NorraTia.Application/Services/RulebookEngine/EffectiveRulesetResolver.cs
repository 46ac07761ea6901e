using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.RulebookEngine;

/// <summary>
/// Resolves the effective rule set for a given layout at a given date.
/// Pure query path: no data transform and no external calls.
///
/// Algorithm:
///  1. Load the layout's bindings (active-only) at AsOf.
///  2. Collect the rulebooks those bindings point at.
///  3. Filter SystemRules to the active bindings, effective window
///     covering AsOf.
///  4. Apply LayoutRule overrides (matched on BaseSystemRuleId). An
///     override whose base system rule is not among the active system
///     rules is kept and flagged as orphaned.
///  5. Add LayoutLocal rules (BaseSystemRuleId is null).
///  6. Sort by source-binding ordinal, then Priority, then RuleNumber.
///
/// The per-(layout, asOf) cache is invalidated through
/// IEffectiveRulesetCache.
/// </summary>
public sealed class EffectiveRulesetResolver : IEffectiveRulesetResolver
{
    private readonly IApplicationDbContext _db;
    private readonly IEffectiveRulesetCache _cache;
    private readonly ILogger<EffectiveRulesetResolver> _logger;

    public EffectiveRulesetResolver(
        IApplicationDbContext db,
        IEffectiveRulesetCache cache,
        ILogger<EffectiveRulesetResolver> logger)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<IReadOnlyList<EffectiveRule>> ResolveAsync(
        Guid layoutId,
        DateOnly asOf,
        CancellationToken ct)
    {
        // A hit skips the database completely. Data that changes is only seen after an explicit
        // invalidation or once the hour runs out.
        if (_cache.TryGet(layoutId, asOf, out var cached))
        {
            return cached;
        }

        return await ResolveFreshAsync(layoutId, asOf, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<EffectiveRule>> ResolveFreshAsync(
        Guid layoutId,
        DateOnly asOf,
        CancellationToken ct)
    {
        // Pull every layout ruleset binding whose [EffectiveFrom, EffectiveTo)
        // window covers AsOf. We keep every binding we find and let the
        // ordinal sort below decide the materialisation order.
        //
        // Three reads (bindings → rulebooks, system rules, layout rules →
        // base system rules) run sequentially because a single DbContext
        // does not support concurrent operations.
        var bindings = await _db.Set<LayoutRulesetBinding>()
            .AsNoTracking()
            .Include(b => b.SystemRulebook)
            .Where(b => b.LayoutId == layoutId
                     && b.DeletedAt == null
                     && b.EffectiveFrom <= asOf
                     && (b.EffectiveTo == null || b.EffectiveTo > asOf))
            .AsSplitQuery()
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // An empty result is returned without being cached, so each call here reads the database
        // again.
        if (bindings.Count == 0)
        {
            _logger.LogInformation(
                "No active LayoutRulesetBinding rows for layout {LayoutId} as of {AsOf}. Resolver returning empty effective ruleset; falls through to system baseline in the caller.",
                layoutId, asOf);
            return Array.Empty<EffectiveRule>();
        }

        // Order by binding.Order so the layout author's precedence is
        // honoured (lower ordinal = higher precedence). The sort over
        // the merged result preserves this ordering for rules emitted
        // by the earlier binding, so the resolver always has the "FIRST
        // in ordinal order" winner at the top of the list.
        var rulebookIds = bindings
            .OrderBy(b => b.Order)
            .Select(b => b.SystemRulebookId)
            .Distinct()
            .ToArray();

        // Maps each rulebook to its position when bindings are sorted by Ordinal, not to the raw
        // Ordinal value. For example, ordinals 5 and 9 become ranks 0 and 1. A rulebook bound twice
        // keeps the position of its first binding.
        var rulebookOrder = rulebookIds
            .Select((id, i) => new { SystemRulebookId = id, Index = i })
            .ToDictionary(x => x.SystemRulebookId, x => x.Index);

        // Read 1: system rules for the active rulebooks. Filtered to
        // Active status and the [EffectiveFrom, EffectiveTo) rule
        // window. AsOf is inclusive on the lower bound, exclusive on
        // the upper, matching the binding window semantics above.
        var systemRules = await _db.Set<SystemRule>()
            .AsNoTracking()
            .Include(sr => sr.SystemRulebook)
            .Include(sr => sr.PrimarySourceSection)
            .Where(sr => rulebookIds.Contains(sr.SystemRulebookId)
                      && sr.IsActive
                      && sr.EffectiveFrom <= asOf
                      && (sr.EffectiveTo == null || sr.EffectiveTo > asOf))
            .AsSplitQuery()
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // The set makes the orphan check below a constant-time lookup for each override.
        var systemRuleIds = systemRules.Select(r => r.Id).ToHashSet();

        // Read 2: LayoutRule overrides + locals for this layout. Status
        // isn't filtered but the effective window IS — operators can
        // stage overrides ahead of time and have them activate on AsOf.
        var layoutRules = await _db.Set<LayoutRule>()
            .AsNoTracking()
            .Include(lr => lr.BaseSystemRule)
            .Where(lr => lr.LayoutId == layoutId
                      && lr.EffectiveFrom <= asOf
                      && (lr.EffectiveTo == null || lr.EffectiveTo > asOf))
            .AsSplitQuery()
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Materialise effective rules. Override rows are matched against
        // the active system rules by BaseSystemRuleId; if the base
        // rule is missing — either deleted, or from a rulebook that
        // isn't currently bound — the override is kept and flagged as
        // orphaned, without a rulebook id.
        var effective = new List<EffectiveRule>(systemRules.Count + layoutRules.Count);

        foreach (var sr in systemRules)
        {
            effective.Add(ProjectSystem(sr));
        }

        foreach (var lr in layoutRules)
        {
            // A non-null BaseSystemRuleId marks the row as an override. A null one marks it as a
            // local rule.
            if (lr.BaseSystemRuleId is { } baseId)
            {
                var matches = systemRuleIds.Contains(baseId);
                // A matched override takes the rulebook of its base rule, so it sorts in that
                // rulebook's binding position. An orphan gets null.
                effective.Add(ProjectLayoutOverride(lr, isOrphan: !matches, baseSystemRulebookId:
                    matches ? systemRules.First(s => s.Id == baseId).SystemRulebookId : null));
            }
            else
            {
                effective.Add(ProjectLocal(lr));
            }
        }

        // Final shape: LayoutOverride wins over System when both share
        // the RuleNumber (executed here so the UI never sees both rows
        // for the same rule_number). LayoutLocal rows are always inline.
        var ruleNumbersWithOverride = effective
            .Where(r => r.Origin == EffectiveRuleOrigin.LayoutOverride)
            .Select(r => r.RuleNumber)
            .ToHashSet();

        // System rows are hidden by RuleNumber, not by BaseSystemRuleId. An override whose number
        // differs from its base rule's number leaves both rows in the result, and an orphan can
        // still hide a system rule that has the same number.
        var merged = effective
            .Where(r => r.Origin != EffectiveRuleOrigin.System
                        || !ruleNumbersWithOverride.Contains(r.RuleNumber))
            .OrderBy(r => RankSource(r, rulebookOrder))
            .ThenBy(r => r.Priority)
            .ThenBy(r => r.RuleNumber, StringComparer.Ordinal)
            .ToList();

        // Only non-empty results are cached here. The reverse index then picks up the rulebook ids
        // of the rows actually kept.
        _cache.Set(layoutId, asOf, merged);
        return merged;
    }

    /// <summary>
    /// Returns the sort rank of the rulebook a rule came from (lower =
    /// higher precedence per the layout author's binding ordinal).
    /// LayoutLocal rules sort last.
    /// </summary>
    private static int RankSource(EffectiveRule rule, IReadOnlyDictionary<Guid, int> rulebookOrder)
    {
        // Local rules always sort after every bound rulebook, whatever their Priority.
        if (rule.Origin == EffectiveRuleOrigin.LayoutLocal)
        {
            return int.MaxValue;
        }

        // Ranks begin at 0, so they never collide with the two sentinel values near int.MaxValue.
        if (rule.SystemRulebookId is { } bookId
            && rulebookOrder.TryGetValue(bookId, out var idx))
        {
            return idx;
        }

        // Rules without a bound rulebook (e.g. orphaned overrides) sort
        // just before the LayoutLocal rules.
        return int.MaxValue - 1;
    }

    /// <summary>
    /// Three nearly identical projections. A new field added to EffectiveRule has to be set in all
    /// of them.
    /// </summary>
    private static EffectiveRule ProjectSystem(SystemRule sr) => new()
    {
        Id = sr.Id,
        Origin = EffectiveRuleOrigin.System,
        BaseSystemRuleId = null,
        SystemRulebookId = sr.SystemRulebookId,
        RuleNumber = sr.RuleNumber,
        Name = sr.Name,
        Description = sr.Description,
        TriggerType = sr.TriggerType,
        ActionType = sr.ActionType,
        PrimarySourceSectionId = sr.PrimarySourceSectionId,
        EffectiveFrom = sr.EffectiveFrom,
        EffectiveTo = sr.EffectiveTo,
        Priority = sr.Priority,
        ConditionExpressionText = sr.ConditionExpressionText,
        ActionParamsJson = sr.ActionParamsJson,
        OverrideReason = null,
        IsOrphanedOverride = false
    };

    private static EffectiveRule ProjectLayoutOverride(LayoutRule lr, bool isOrphan, Guid? baseSystemRulebookId) => new()
    {
        Id = lr.Id,
        Origin = EffectiveRuleOrigin.LayoutOverride,
        BaseSystemRuleId = lr.BaseSystemRuleId,
        SystemRulebookId = baseSystemRulebookId,
        RuleNumber = lr.RuleNumber,
        Name = lr.Name,
        Description = lr.Description,
        TriggerType = lr.TriggerType,
        ActionType = lr.ActionType,
        PrimarySourceSectionId = lr.PrimarySourceSectionId,
        EffectiveFrom = lr.EffectiveFrom,
        EffectiveTo = lr.EffectiveTo,
        Priority = lr.Priority,
        ConditionExpressionText = lr.ConditionExpressionText,
        ActionParamsJson = lr.ActionParamsJson,
        OverrideReason = lr.OverrideReason,
        IsOrphanedOverride = isOrphan
    };

    private static EffectiveRule ProjectLocal(LayoutRule lr) => new()
    {
        Id = lr.Id,
        Origin = EffectiveRuleOrigin.LayoutLocal,
        BaseSystemRuleId = null,
        SystemRulebookId = null,
        RuleNumber = lr.RuleNumber,
        Name = lr.Name,
        Description = lr.Description,
        TriggerType = lr.TriggerType,
        ActionType = lr.ActionType,
        PrimarySourceSectionId = lr.PrimarySourceSectionId,
        EffectiveFrom = lr.EffectiveFrom,
        EffectiveTo = lr.EffectiveTo,
        Priority = lr.Priority,
        ConditionExpressionText = lr.ConditionExpressionText,
        ActionParamsJson = lr.ActionParamsJson,
        OverrideReason = null,
        IsOrphanedOverride = false
    };
}
