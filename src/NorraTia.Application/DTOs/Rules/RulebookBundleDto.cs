/*
 * Maps a rulebook JSON bundle onto init-only classes through System.Text.Json property names. The
 * bundle carries metadata, a flat list of sections and a flat list of rules. Sections point to a
 * parent, and rules point to a source section, only by section-number strings, so any joins are
 * done on those strings. Defaults keep required strings and collections non-null when a property
 * is absent. RuleAppliesToDto also acts as a storage format: ToStorageJson turns a scope into
 * compact JSON or null, and FromStorageJson reads it back, returning null on bad input.
 */
using System.Text.Json.Serialization;

namespace NorraTia.Application.DTOs.Rules;

/// <summary>
/// Top-level envelope of a Casey rulebook JSON export, written to
/// <c>Casey/data/{flavor}-rulebooks.json</c> by <c>export-rules.ts</c> and consumed
/// by <c>RulebookLoader</c>. Public-prefix fields remain fully populated after the
/// Lite-default switch; private-only fields (<c>aspectParadigm</c>, <c>license</c>,
/// <c>groundingSources</c>, <c>ipLeakageCheckResult</c>, source URLs, retrieval
/// timestamps, snippets, supersession metadata) are emitted only under
/// <c>--private-output</c> and may be null on a public-only export.
/// </summary>
public sealed class RulebookBundleDto
{
    /// <summary>
    /// Defaults to an empty metadata object only when the "rulebook" property is missing; an
    /// explicit JSON null still sets null.
    /// </summary>
    [JsonPropertyName("rulebook")]
    public RulebookMetadataDto Rulebook { get; init; } = new();

    /// <summary>
    /// Absent arrays fall back to a shared empty array, so callers can enumerate without null
    /// checks.
    /// </summary>
    [JsonPropertyName("sections")]
    public IReadOnlyList<SectionDto> Sections { get; init; } = Array.Empty<SectionDto>();

    [JsonPropertyName("rules")]
    public IReadOnlyList<RuleDto> Rules { get; init; } = Array.Empty<RuleDto>();
}

public sealed class RulebookMetadataDto
{
    [JsonPropertyName("country")]
    public string? Country { get; init; }

    [JsonPropertyName("flavor")]
    public string? Flavor { get; init; }

    [JsonPropertyName("publisher")]
    public string? Publisher { get; init; }

    [JsonPropertyName("aspectParadigm")]
    public string? AspectParadigm { get; init; }

    [JsonPropertyName("citation")]
    public string Citation { get; init; } = string.Empty;

    [JsonPropertyName("license")]
    public string? License { get; init; }

    /// <summary>
    /// Typed as object, so System.Text.Json hands back a JsonElement and keeps whatever shape the
    /// export wrote.
    /// </summary>
    [JsonPropertyName("groundingSources")]
    public object? GroundingSources { get; init; }

    [JsonPropertyName("ipLeakageCheckResult")]
    public string? IpLeakageCheckResult { get; init; }

    /// <summary>
    /// A bundle without "_payloadMode" reads as "full".
    /// </summary>
    [JsonPropertyName("_payloadMode")]
    public string PayloadMode { get; init; } = "full";
}

public sealed class SectionDto
{
    [JsonPropertyName("sectionNumber")]
    public string SectionNumber { get; init; } = string.Empty;

    [JsonPropertyName("heading")]
    public string? Heading { get; init; }

    [JsonPropertyName("bodyText")]
    public string? BodyText { get; init; }

    [JsonPropertyName("sortOrder")]
    public int SortOrder { get; init; }

    /// <summary>
    /// Refers to another entry's SectionNumber by value, not by object reference.
    /// </summary>
    [JsonPropertyName("parentSectionNumber")]
    public string? ParentSectionNumber { get; init; }

    [JsonPropertyName("_changeKind")]
    public string? ChangeKind { get; init; }
}

public sealed class RuleDto
{
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("ruleNumber")]
    public string RuleNumber { get; init; } = string.Empty;

    [JsonPropertyName("description")]
    public string? Description { get; init; }

    [JsonPropertyName("triggerType")]
    public string? TriggerType { get; init; }

    [JsonPropertyName("actionType")]
    public string? ActionType { get; init; }

    /// <summary>
    /// An absent priority becomes 100, while an explicit 0 stays 0.
    /// </summary>
    [JsonPropertyName("priority")]
    public int Priority { get; init; } = 100;

    [JsonPropertyName("conditionExpressionText")]
    public string? ConditionExpressionText { get; init; }

    /// <summary>
    /// Kept as a raw JsonElement, so the parameters stay unparsed until a consumer interprets them.
    /// </summary>
    [JsonPropertyName("actionParams")]
    public System.Text.Json.JsonElement? ActionParams { get; init; }

    [JsonPropertyName("primarySourceSectionNumber")]
    public string? PrimarySourceSectionNumber { get; init; }

    /// <summary>
    /// System.Text.Json reads DateOnly from an ISO "yyyy-MM-dd" string; other formats fail the
    /// whole deserialization.
    /// </summary>
    [JsonPropertyName("effectiveFrom")]
    public DateOnly? EffectiveFrom { get; init; }

    [JsonPropertyName("effectiveTo")]
    public DateOnly? EffectiveTo { get; init; }

    [JsonPropertyName("appliesTo")]
    public RuleAppliesToDto? AppliesTo { get; init; }

    /// <summary>
    /// Must arrive as a JSON string, so a nested object here would make deserialization throw.
    /// </summary>
    [JsonPropertyName("caseyMetadataJson")]
    public string? CaseyMetadataJson { get; init; }

    [JsonPropertyName("_changeKind")]
    public string? ChangeKind { get; init; }

    [JsonPropertyName("_supersedes")]
    public SupersedesDto? Supersedes { get; init; }

    [JsonPropertyName("_retiredAt")]
    public DateOnly? RetiredAt { get; init; }

    [JsonPropertyName("_citation")]
    public CitationDto? Citation { get; init; }
}

public sealed class SupersedesDto
{
    [JsonPropertyName("effectiveTo")]
    public DateOnly? EffectiveTo { get; init; }
}

public sealed class RuleAppliesToDto
{
    [JsonPropertyName("roles")]
    public IReadOnlyList<string>? Roles { get; init; }

    [JsonPropertyName("trainClasses")]
    public IReadOnlyList<string>? TrainClasses { get; init; }

    [JsonPropertyName("signalingSystems")]
    public IReadOnlyList<string>? SignalingSystems { get; init; }

    [JsonPropertyName("operatingPhases")]
    public IReadOnlyList<string>? OperatingPhases { get; init; }

    [JsonPropertyName("weather")]
    public IReadOnlyList<string>? Weather { get; init; }

    [JsonPropertyName("features")]
    public IReadOnlyList<string>? Features { get; init; }

    /// <summary>True when every field is null/empty — the scope tag is redundant.</summary>
    public bool IsUnrestricted =>
        IsNullOrEmpty(Roles) && IsNullOrEmpty(TrainClasses) &&
        IsNullOrEmpty(SignalingSystems) && IsNullOrEmpty(OperatingPhases) &&
        IsNullOrEmpty(Weather) && IsNullOrEmpty(Features);

    /// <summary>
    /// Null lists are dropped from the output, but empty lists are still written: Roles ["a"] with
    /// Weather [] gives "roles":["a"] and "weather":[]. The get-only IsUnrestricted is also
    /// written, as "IsUnrestricted":false, and is ignored on read because it has no setter.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions s_jsonOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    /// <summary>
    /// A scope whose lists are all null or empty collapses to null, so a null stored value is the
    /// only form of "no restriction".
    /// </summary>
    public string? ToStorageJson() =>
        IsUnrestricted ? null : System.Text.Json.JsonSerializer.Serialize(this, s_jsonOptions);

    public static RuleAppliesToDto? FromStorageJson(string? json)
    {
        // Blank or whitespace-only input yields null without calling the parser.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            // The literal text "null" also deserializes to null.
            return System.Text.Json.JsonSerializer.Deserialize<RuleAppliesToDto>(json, s_jsonOptions);
        }
        catch (System.Text.Json.JsonException)
        {
            // Malformed stored JSON yields null, the same value ToStorageJson gives for an
            // unrestricted scope.
            return null;
        }
    }

    private static bool IsNullOrEmpty(IReadOnlyList<string>? list) => list is null || list.Count == 0;
}

public sealed class CitationDto
{
    [JsonPropertyName("source")]
    public string? Source { get; init; }

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    /// <summary>
    /// Parsed from an ISO 8601 timestamp string.
    /// </summary>
    [JsonPropertyName("retrievedAt")]
    public DateTime? RetrievedAt { get; init; }

    [JsonPropertyName("snippet")]
    public string? Snippet { get; init; }
}
