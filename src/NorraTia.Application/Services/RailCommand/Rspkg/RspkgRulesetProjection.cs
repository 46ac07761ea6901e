using System.Globalization;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand.Rspkg;

/// <summary>
/// Projects the mutable rulebook source (<see cref="RulebookBundle"/> — rule definitions
/// plus their overrides) into the immutable <see cref="RspkgRulesSection"/> shipped inside
/// a package. Pure and deterministic: rules are ordered by <c>RuleId</c> and each rule's
/// overrides by their ID, so equal inputs always yield an equal section.
/// </summary>
/// <remarks>
/// Each active rule ships its <see cref="RuleExport.ConditionExpressionText"/> as a
/// scope-free org-system override, ahead of the rule's own overrides.
/// </remarks>
public static class RspkgRulesetProjection
{
    private const string DefaultOverrideSuffix = ":default";

    /// <summary>
    /// Projects <paramref name="bundle"/> into a <see cref="RspkgRulesSection"/>.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="bundle"/> is null.</exception>
    public static RspkgRulesSection FromBundle(RulebookBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        // Overrides are grouped and sorted by Id, so their order in the bundle never changes the
        // output.
        var overridesByRule = bundle.Overrides
            .GroupBy(o => o.RuleId)
            .ToDictionary(g => g.Key, g => g.OrderBy(o => o.Id).ToList());

        var rules = new List<RspkgRule>(bundle.Rules.Count);
        // Rules are sorted by Id, giving deterministic output; Guid ordering compares Guid values,
        // not their string form.
        foreach (var rule in bundle.Rules.OrderBy(r => r.Id))
        {
            // Inactive rules are left out of the package.
            if (!rule.IsActive)
                continue;

            // The synthesized default override always comes first and carries no scope ids, so it
            // applies org-wide.
            var overrides = new List<RspkgRuleOverride>
            {
                new()
                {
                    // Appending ":default" to the rule's Guid keeps this id from clashing with a
                    // real override's plain Guid id.
                    Id = $"{rule.Id:D}{DefaultOverrideSuffix}",
                    SessionType = nameof(NorraTia.Domain.Enums.RailCommand.RuleOverrideSessionType.OrgSystem),
                    HasExpression = !string.IsNullOrEmpty(rule.ConditionExpressionText),
                    OverrideExpression = rule.ConditionExpressionText ?? string.Empty,
                    IsDisabled = false,
                    EffectiveFrom = FormatDate(rule.EffectiveFrom),
                    EffectiveTo = FormatDate(rule.EffectiveTo)
                }
            };

            if (overridesByRule.TryGetValue(rule.Id, out var ruleOverrides))
            {
                foreach (var o in ruleOverrides)
                {
                    overrides.Add(new RspkgRuleOverride
                    {
                        Id = o.Id.ToString("D", CultureInfo.InvariantCulture),
                        SessionType = nameof(NorraTia.Domain.Enums.RailCommand.RuleOverrideSessionType.OrgSystem),
                        LayoutId = FormatGuid(o.LayoutId),
                        DivisionId = FormatGuid(o.DivisionId),
                        SubdivisionId = FormatGuid(o.SubdivisionId),
                        DistrictId = FormatGuid(o.DistrictId),
                        CellId = FormatGuid(o.CellId),
                        ElementInstanceId = FormatGuid(o.ElementInstanceId),
                        ElementClass = o.ElementClass ?? string.Empty,
                        HasExpression = o.OverrideExpression is not null,
                        OverrideExpression = o.OverrideExpression ?? string.Empty,
                        IsDisabled = o.IsDisabled,
                        EffectiveFrom = FormatDate(o.EffectiveFrom),
                        EffectiveTo = FormatDate(o.EffectiveTo)
                    });
                }
            }

            // A rule's Ids are written as lowercase hyphenated "D" strings, for example "3f2a…-…",
            // formatted with the invariant culture.
            rules.Add(new RspkgRule(
                RuleId: rule.Id.ToString("D", CultureInfo.InvariantCulture),
                ActionType: rule.ActionType,
                Overrides: overrides));
        }

        return new RspkgRulesSection(
            SchemaVersion: RspkgRulesSection.CurrentSchemaVersion,
            RuleEngineMinVersion: RspkgRulesSection.DefaultRuleEngineMinVersion,
            GeneratedAt: bundle.Manifest.GeneratedAt,
            Rules: rules);
    }

    /// <summary>
    /// A missing scope id becomes an empty string rather than null, so every field is always
    /// present.
    /// </summary>
    private static string FormatGuid(Guid? value)
        => value.HasValue ? value.Value.ToString("D", CultureInfo.InvariantCulture) : string.Empty;

    /// <summary>
    /// Dates are always written as yyyy-MM-dd in the invariant culture, so 5 March 2024 gives
    /// "2024-03-05"; a null date gives an empty string.
    /// </summary>
    private static string FormatDate(DateOnly? value)
        => value.HasValue ? value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty;
}

/// <summary>
/// The immutable Rules section exactly as it travels inside a <c>.rspkg</c> package:
/// a snapshot of the org's rules at export time.
/// </summary>
public sealed record RspkgRulesSection(
    int SchemaVersion,
    int RuleEngineMinVersion,
    DateTime GeneratedAt,
    IReadOnlyList<RspkgRule> Rules)
{
    /// <summary>ASCII "RSRL" packed little-endian.</summary>
    public const uint SectionMagic = 0x4C_52_53_52; // "RSRL"
    public const int CurrentSchemaVersion = 1;
    /// <summary>Minimum rule-engine version required to evaluate the section.</summary>
    public const int DefaultRuleEngineMinVersion = 1;

    /// <summary>
    /// Records compare lists by reference by default; this override compares Rules element-wise so
    /// that equal projections count as equal.
    /// </summary>
    public bool Equals(RspkgRulesSection? other)
        => other is not null
           && SchemaVersion == other.SchemaVersion
           && RuleEngineMinVersion == other.RuleEngineMinVersion
           && GeneratedAt == other.GeneratedAt
           && Rules.SequenceEqual(other.Rules);

    /// <summary>
    /// The hash must match Equals: it mixes in each rule in order instead of the list reference.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(SchemaVersion);
        hash.Add(RuleEngineMinVersion);
        hash.Add(GeneratedAt);
        foreach (var rule in Rules)
            hash.Add(rule);
        return hash.ToHashCode();
    }
}

/// <summary>
/// A packaged rule: its identity, action, and the overrides that bind it.
/// <see cref="Overrides"/> lists the default override first, then the rule's own
/// overrides ordered by identity.
/// </summary>
public sealed record RspkgRule(
    string RuleId,
    string ActionType,
    IReadOnlyList<RspkgRuleOverride> Overrides)
{
    /// <summary>
    /// Overrides are compared in order, so the same overrides in a different order are not equal.
    /// </summary>
    public bool Equals(RspkgRule? other)
        => other is not null
           && RuleId == other.RuleId
           && ActionType == other.ActionType
           && Overrides.SequenceEqual(other.Overrides);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(RuleId);
        hash.Add(ActionType);
        foreach (var ruleOverride in Overrides)
            hash.Add(ruleOverride);
        return hash.ToHashCode();
    }
}
