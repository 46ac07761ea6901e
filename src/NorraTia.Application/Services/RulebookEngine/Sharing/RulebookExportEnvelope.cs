using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.Application.Services.RulebookEngine.Sharing;

/// <summary>
/// Portable envelope around a set of published rulebook rules. Version 1 is a flat list of
/// <see cref="RulebookRuleSchema"/> payloads plus the small amount of metadata needed to
/// reconstruct each Rule row on the receiving tenant.
/// </summary>
/// <remarks>
/// <para>
/// Design intent: the receiver gets a <i>complete, validatable</i> rule per entry that is
/// indistinguishable from one the generator would have created organically. No
/// backward-compatibility prose. If the schema needs to change, the format version increments
/// and the importer rejects unknown versions up front.
/// </para>
/// </remarks>
public sealed record RulebookExportEnvelope
{
    /// <summary>
    /// The format version is the first thing to check, because the payload shape depends on it.
    /// Since the property is required, deserialization rejects a document that lacks it rather than
    /// defaulting it to zero.
    /// </summary>
    public required int FormatVersion { get; init; }
    /// <summary>
    /// The timestamp keeps its UTC offset, so the export time survives the move between sites
    /// without being shifted.
    /// </summary>
    public required DateTimeOffset ExportedAt { get; init; }
    public required string ExportedBy { get; init; }

    /// <summary>Track A (AAR) or Track B (UMLER). Locked at chapter level — all rules in the
    /// envelope share this value.</summary>
    public required string SourceOfTruth { get; init; }

    /// <summary>
    /// The envelope holds a single chapter, and SourceOfTruth is set once at that chapter level
    /// rather than per rule.
    /// </summary>
    public required string Chapter { get; init; }

    /// <summary>Count of <see cref="Rules"/>; surfaced separately so the import preview can
    /// render the count without enumerating the array of fat payloads.</summary>
    public required int RuleCount { get; init; }

    /// <summary>
    /// The count is carried separately in RuleCount, and nothing in this record keeps the two in
    /// step. A reader should not assume RuleCount equals the number of rules here.
    /// </summary>
    public required IReadOnlyList<RolloutRule> Rules { get; init; }
}

/// <summary>
/// One rule's payload as it travels inside the export envelope. Carries the full structural
/// JSON produced by the generator plus the Rule-row metadata the importer needs to recreate.
/// </summary>
/// <remarks>
/// <para>
/// Mirror of <c>Services/Bootstrap/UMLERRuleGenerator.RolloutRule</c> (private) — promoted to
/// its own type because the same shape needs to round-trip cleanly through JSON and be
/// passed by reference between the export and import services.
/// </para>
/// </remarks>
public sealed record RolloutRule
{
    /// <summary>
    /// The duplicate-rule conflict check in the import preview is keyed on this rule number.
    /// </summary>
    public required string RuleNumber { get; init; }
    /// <summary>
    /// Each rule carries its own chapter next to the envelope's Chapter. Nothing in this record
    /// forces the two to match.
    /// </summary>
    public required string ChapterNumber { get; init; }
    public required string Name { get; init; }

    /// <summary>
    /// Structural rule JSON exactly as generated (level-keyed rule objects). Embedded as a
    /// JsonElement rather than a raw string so the outer serializer doesn't double-escape it
    /// into a string-in-a-string when the file is consumed by external tools.
    /// </summary>
    public required JsonElement Payload { get; init; }

    /// <summary>
    /// Model that authored the rule, or null for non-model-derived rows. Preserved through
    /// export so the receiving tenant's audit surface still shows where the rule came from.
    /// </summary>
    public string? SourceModel { get; init; }
}
