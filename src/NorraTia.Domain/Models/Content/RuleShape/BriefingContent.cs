/*
 * Briefing content is modelled as init-only records: one kind, an ordered list of presentational
 * scenes and one acknowledgement block. Every list and the acknowledgement default to non-null
 * values, so keys missing from the JSON read as empty rather than null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content.RuleShape;

/// <summary>
/// The briefing content shape: paginated scenes (presentational, no choices) plus an
/// acknowledgement declaration, the only player response a briefing records.
/// </summary>
public sealed class BriefingContent : ContentBody
{
    /// <summary>
    /// Uses the default string enum converter, so member names are matched as written and integer
    /// values are also accepted, unlike the kebab and camel converters.
    /// </summary>
    [JsonPropertyName("kind")] [JsonConverter(typeof(JsonStringEnumConverter<Enums.Content.BriefingKind>))] public Enums.Content.BriefingKind Kind { get; init; }
    [JsonPropertyName("scenes")] public IReadOnlyList<BriefingScene> Scenes { get; init; } = Array.Empty<BriefingScene>();
    /// <summary>
    /// A missing key yields a fresh instance: Required false, with no expiry and no event name.
    /// </summary>
    [JsonPropertyName("acknowledgement")] public BriefingAcknowledgement Acknowledgement { get; init; } = new();
}

public sealed class BriefingScene
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("narrative")] public string? Narrative { get; init; }
    [JsonPropertyName("duration")] public int? Duration { get; init; }
    [JsonPropertyName("autoAdvance")] public bool AutoAdvance { get; init; }
}

public sealed class BriefingAcknowledgement
{
    [JsonPropertyName("required")] public bool Required { get; init; }
    [JsonPropertyName("expiresAfterSimHours")] public int? ExpiresAfterSimHours { get; init; }
    [JsonPropertyName("logsToEvent")] public string? LogsToEvent { get; init; }
}
