/*
 * Event content is modelled as a chain of shared scenes plus one trigger. The trigger holds both
 * rate fields and a cron field, all optional, alongside a list of preconditions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums.Content;

namespace NorraTia.Domain.Models.Content.RuleShape;

/// <summary>
/// The event content shape: a trigger plus a chain of scenes.
/// </summary>
public sealed class EventContent : ContentBody
{
    [JsonPropertyName("scenes")] public IReadOnlyList<ContentScene> Scenes { get; init; } = Array.Empty<ContentScene>();
    [JsonPropertyName("trigger")] public EventTrigger Trigger { get; init; } = new();
}

public sealed class EventTrigger
{
    /// <summary>
    /// Uses the default enum converter, so names are matched as written and integers are accepted.
    /// </summary>
    [JsonPropertyName("kind")] [JsonConverter(typeof(JsonStringEnumConverter<EventTriggerKind>))] public EventTriggerKind Kind { get; init; }
    /// <summary>
    /// Both rate fields are nullable doubles with no range check here.
    /// </summary>
    [JsonPropertyName("probabilityPerSimDay")] public double? ProbabilityPerSimDay { get; init; }
    [JsonPropertyName("minIntervalSimDays")] public double? MinIntervalSimDays { get; init; }
    [JsonPropertyName("scheduleCron")] public string? ScheduleCron { get; init; }
    /// <summary>
    /// Defaults to empty, so a trigger without preconditions deserializes to an empty list.
    /// </summary>
    [JsonPropertyName("preconditions")] public IReadOnlyList<ContentCondition> Preconditions { get; init; } = Array.Empty<ContentCondition>();
}
