using System.Text.Json;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.RailCommand.Rules;

namespace NorraTia.Application.Services.Crew;

/// <summary>
/// Code-owned constants, identity, and policy for the built-in Hours-of-Service
/// enforcement rule. The rulebook seeder and the per-assignment evaluator both read
/// their values from here instead of repeating them as literals.
/// </summary>
public static class HosEnforcementRule
{
    /// <summary>Stable rule number of the seeded rule.</summary>
    public const string RuleNumber = "HOS-228";

    /// <summary>Human-readable name persisted on the seeded <c>system_rules</c> row.</summary>
    public const string Name = "Hours of Service limit";

    /// <summary>
    /// The evaluator does not read this value; it is persisted so the seeded row records which
    /// event re-checks the rule.
    /// </summary>
    public const string TriggerType = "AssignmentDurationChanged";

    /// <summary>Action identifier written to the seeded rule.</summary>
    public const string ActionType = "ExpireAssignment";

    /// <summary>
    /// Property names must match those CrewHosElement exposes; the comparison is strict, so time
    /// exactly at the limit is not a violation.
    /// </summary>
    public const string ConditionExpression = "crew.onDutyMinutes > crew.hosLimitMinutes";

    /// <summary>
    /// Limit applied to an era that has no entry in the per-era lookup.
    /// </summary>
    public const int FallbackLimitMinutes = 720;

    /// <summary>
    /// Per-era HOS limit, in minutes.
    /// </summary>
    private static readonly IReadOnlyDictionary<RailroadEra, int> EraLimits =
        new Dictionary<RailroadEra, int>
        {
            [RailroadEra.American] = 18 * 60, // 1080
            [RailroadEra.Canadian] = 16 * 60, // 960
            [RailroadEra.Metric]   = 16 * 60, // 960
            [RailroadEra.Control]  = 12 * 60, // 720
            [RailroadEra.Modern]   = 12 * 60, // 720
        };

    /// <summary>
    /// Deterministic identifier of the built-in HOS rule.
    /// </summary>
    public static readonly Guid RuleId = new Guid("7271C0A1-0000-4000-B228-000000000150");

    /// <summary>
    /// Resolves the limit for an era, falling back to
    /// <see cref="FallbackLimitMinutes"/> when the era has no entry in the lookup.
    /// </summary>
    public static int LimitMinutesForEra(RailroadEra era)
        => EraLimits.TryGetValue(era, out var minutes) ? minutes : FallbackLimitMinutes;

    /// <summary>
    /// Builds the seeded rule for one era; the limit is baked into ParameterJson, so a later change
    /// to EraLimits does not alter rows already seeded. For American the reason reads "HOS limit
    /// exceeded (18.0h max, American era)".
    /// </summary>
    public static SystemRule BuildSystemRule(RailroadEra era)
    {
        var limitMinutes = LimitMinutesForEra(era);
        // Limit divided by 60.0 and shown to one decimal: 960 minutes becomes "16.0h", 750 would
        // become "12.5h".
        var parameterJson = JsonSerializer.Serialize(new HosActionParams
        {
            HosLimitMinutes = limitMinutes,
            Era = era.ToString(),
            Reason = $"HOS limit exceeded ({limitMinutes / 60.0:F1}h max, {era} era)",
        });

        // Owned by the system organization and filed under the safety kernel rulebook route, so
        // the seeder and lookups find it by these fixed ids.
        return SystemRule.Create(
            organizationId: SystemEntityIds.SystemOrganization,
            systemRulebookId: RailCommandSafetyRuleIds.SafetyKernelRulebook,
            ruleNumber: RuleNumber,
            name: Name,
            triggerType: TriggerType,
            actionType: ActionType,
            conditionExpressionText: ConditionExpression,
            description:
                "Expires a crew assignment whose accrued on-duty time exceeds the " +
                "era-conditioned Hours-of-Service limit (eCFR Title 49 Part 228).",
            actionParamsJson: parameterJson);
    }

    /// <summary>
    /// Wire shape of the <c>ParameterJson</c> column on the <c>system_rules</c> row.
    /// <see cref="HosLimitMinutes"/> is the numeric limit the rule was built with,
    /// <see cref="Reason"/> is an informational message and <see cref="Era"/> names the era.
    /// </summary>
    public sealed class HosActionParams
    {
        /// <summary>
        /// Serialized with default options, so the JSON keys are PascalCase, e.g.
        /// "HosLimitMinutes".
        /// </summary>
        public int HosLimitMinutes { get; init; }
        public string Era { get; init; } = string.Empty;
        public string Reason { get; init; } = string.Empty;
    }
}
