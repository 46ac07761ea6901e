using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.RulebookEngine;

/// <summary>
/// One row of the effective ruleset the resolver returns for a layout.
///
/// Note: this is a Service-layer record, not a domain entity — the
/// resolver synthesises a uniform view across the three sources
/// (SystemRule + LayoutRule override + LayoutRule local), which the
/// domain model deliberately keeps as three separate tables.
/// </summary>
public sealed record EffectiveRule
{
    /// <summary>
    /// For System and LayoutLocal rows this is the id of the source row, so one Id value can belong
    /// to either a SystemRule or a LayoutRule.
    /// </summary>
    public required Guid Id { get; init; }
    public required EffectiveRuleOrigin Origin { get; init; }

    /// <summary>
    /// Set for LayoutOverride rows to the SystemRule the override
    /// replaces; null for System and LayoutLocal rows.
    /// </summary>
    public Guid? BaseSystemRuleId { get; init; }

    /// <summary>
    /// Surfaced for the picker UI so the user can group/filter rules
    /// by rulebook edition. Null when Origin = LayoutLocal and for
    /// orphaned overrides.
    /// </summary>
    public Guid? SystemRulebookId { get; init; }

    /// <summary>
    /// Overrides replace System rows that share this number, so the text must match the system
    /// rule's number exactly (ordinal comparison).
    /// </summary>
    public required string RuleNumber { get; init; }
    public required string Name { get; init; }
    public string? Description { get; init; }
    public required string TriggerType { get; init; }
    public required string ActionType { get; init; }
    public Guid? PrimarySourceSectionId { get; init; }
    /// <summary>
    /// A null bound means the window is open on that side.
    /// </summary>
    public DateOnly? EffectiveFrom { get; init; }
    public DateOnly? EffectiveTo { get; init; }

    /// <summary>
    /// Used to sort rules that come from the same binding.
    /// </summary>
    public int Priority { get; init; }

    /// <summary>
    /// Carried over as stored; the resolver does not parse or check it.
    /// </summary>
    public required string ConditionExpressionText { get; init; }
    public string? ActionParamsJson { get; init; }

    /// <summary>
    /// The reason recorded on a layout override; null for the other
    /// origins.
    /// </summary>
    public string? OverrideReason { get; init; }

    /// <summary>
    /// True when Origin = LayoutOverride and the matching SystemRule is
    /// not among the active system rules. The row keeps its override
    /// origin so the UI can show an orphan warning.
    /// </summary>
    public bool IsOrphanedOverride { get; init; }
}
