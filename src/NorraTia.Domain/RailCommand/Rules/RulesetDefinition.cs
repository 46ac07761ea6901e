using NorraTia.Domain.Enums;

namespace NorraTia.Domain.RailCommand.Rules;

/// <summary>
/// A versioned, railroad-scoped set of event rules stored as a JSONB document.
/// PK is (name, version) — BIGSERIAL; no standalone id.
/// </summary>
public sealed class RulesetDefinition
{
    /// <summary>Stable surrogate key for the Ruleset Designer UI (route parameter). Not the PK.</summary>
    public Guid Id { get; init; }

    /// <summary>Ruleset name, e.g. "Standard_Freight_Rules", "Comet_Restricted_Rules".</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Monotonically increasing rule-set version.</summary>
    public int Version { get; init; } = 1;

    /// <summary>Parent ruleset for inheritance — child's own rules override same-named parent rules. Null = no parent.</summary>
    public Guid? ParentRulesetId { get; init; }

    /// <summary>The ordered list of event rules, stored inside the blob.</summary>
    public List<RuleDefinition> EventRules { get; init; } = [];

    /// <summary>Optional railroad association.</summary>
    public string? RailroadName { get; init; }

    /// <summary>Optional era range, FK to seeded INVENTORY_ERAS, e.g. Modern_ERA through Digital_ERA.</summary>
    public InventoryEra? MinEra { get; init; }

    /// <summary>Optional era range upper bound, FK to seeded INVENTORY_ERAS.</summary>
    public InventoryEra? MaxEra { get; init; }

    /// <summary>System rulesets are read-only templates the API refuses to modify.</summary>
    public bool IsSystem { get; init; }
}
