namespace NorraTia.Application.Services.RailCommand.Rspkg;

/// <summary>
/// Portable export envelope for scenario-rule content. Runtime
/// extension of the local causal RuleSets catalog; sealed `.rspkg`
/// lesson/scenario archives use their own contracts rather than leaking
/// sales/training authority into this bundle.
///
/// Schema versioning: bump <c>SchemaVersion</c> on any non-backwards-
/// compatible field change. The import service refuses bundles with a
/// newer schema version than the runner understands and surfaces a
/// clear "upgrade required" error rather than silently dropping fields.
///
/// Sections are extensible: future additions (lesson steps, validation
/// drills, accumulator-driven behavior trees) can land as new optional
/// top-level fields without breaking older runners that simply ignore
/// them.
/// </summary>
public sealed record CausalRuleBundle(
    CausalManifest Manifest,
    IReadOnlyList<CausalRuleExport> Rules,
    IReadOnlyList<CausalRuleOverrideExport> Overrides,
    IReadOnlyList<AccumulatorStateExport> Accumulators)
{
    /// <summary>
    /// Value equality compares the manifest and each section element by element.
    /// </summary>
    public bool Equals(CausalRuleBundle? other) =>
        other is not null
        && Manifest == other.Manifest
        && Rules.SequenceEqual(other.Rules)
        && Overrides.SequenceEqual(other.Overrides)
        && Accumulators.SequenceEqual(other.Accumulators);

    /// <summary>
    /// Must agree with Equals: the same manifest and the same elements in the same order give the
    /// same hash, so equal bundles land in the same bucket.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Manifest);
        // Order matters because each Add folds into the running hash; this matches SequenceEqual,
        // which is also order-sensitive.
        foreach (var rule in Rules)
        {
            hash.Add(rule);
        }
        foreach (var ruleOverride in Overrides)
        {
            hash.Add(ruleOverride);
        }
        foreach (var accumulator in Accumulators)
        {
            hash.Add(accumulator);
        }
        return hash.ToHashCode();
    }
}

/// <summary>
/// Header of a bundle; the counts describe how many items each section holds, and being a record it
/// compares by value.
/// </summary>
public sealed record CausalManifest(
    int SchemaVersion,
    string? EngineMinVersion,
    int RuleCount,
    int OverrideCount,
    int AccumulatorCount);

/// <summary>
/// One exported rule. Probability is decimal so the value round-trips exactly, and the JSON fields
/// stay opaque strings, so record equality compares them as text.
/// </summary>
public sealed record CausalRuleExport(
    Guid Id,
    string Slug,
    int Version,
    string? PublisherCode,
    string BridgeKind,
    string? EraMin,
    string? EraMax,
    string AppliesToJson,
    string TriggerKind,
    string TriggerSpecJson,
    decimal Probability,
    string? ProbabilityConditionJson,
    string BehaviorTreeJson,
    string Transparency,
    string ResetPolicy,
    string? Description,
    string? CitationJson,
    Guid? OrganizationId);
