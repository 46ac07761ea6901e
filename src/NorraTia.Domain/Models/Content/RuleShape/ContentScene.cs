/*
 * A scene in a chain and the choices offered in it, shared by event and narrative content. Scenes
 * refer to their successors by string id through NextScene, not by object reference. A choice also
 * carries its own NextScene, so a scene and each of its choices can each name a successor.
 */
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content.RuleShape;

/// <summary>
/// A scene shared by event and narrative content: narrative text, highlighted resources,
/// effects, optional player choices, and the scene that follows.
/// </summary>
public sealed class ContentScene
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("narrative")] public string? Narrative { get; init; }
    [JsonPropertyName("highlightResources")] public IReadOnlyList<string> HighlightResources { get; init; } = Array.Empty<string>();
    [JsonPropertyName("effects")] public IReadOnlyList<ContentEffect> Effects { get; init; } = Array.Empty<ContentEffect>();
    /// <summary>
    /// Defaults to an empty array, so a scene with no choices key deserializes with an empty list
    /// rather than null.
    /// </summary>
    [JsonPropertyName("choices")] public IReadOnlyList<ContentSceneChoice> Choices { get; init; } = Array.Empty<ContentSceneChoice>();
    [JsonPropertyName("autoAdvance")] public bool AutoAdvance { get; init; }
    [JsonPropertyName("nextScene")] public string? NextScene { get; init; }
}

public sealed class ContentSceneChoice
{
    [JsonPropertyName("label")] public string Label { get; init; } = string.Empty;
    /// <summary>
    /// Null means the choice has no condition attached.
    /// </summary>
    [JsonPropertyName("requires")] public ContentCondition? Requires { get; init; }
    [JsonPropertyName("effects")] public IReadOnlyList<ContentEffect> Effects { get; init; } = Array.Empty<ContentEffect>();
    [JsonPropertyName("consequence")] public string? Consequence { get; init; }
    /// <summary>
    /// Stored separately from the owning scene's NextScene. This type does not relate the two.
    /// </summary>
    [JsonPropertyName("nextScene")] public string? NextScene { get; init; }
}
