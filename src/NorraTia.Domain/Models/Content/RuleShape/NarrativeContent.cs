using System.Text.Json;
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums.Content;

namespace NorraTia.Domain.Models.Content.RuleShape;

/// <summary>
/// The narrative content shape: a chain of scenes plus a sidebar of resources, each optionally
/// pointing at another content file.
/// </summary>
public sealed class NarrativeContent : ContentBody
{
    [JsonPropertyName("scenes")] public IReadOnlyList<ContentScene> Scenes { get; init; } = Array.Empty<ContentScene>();
    /// <summary>
    /// Resources are a sidebar list, separate from the scene chain.
    /// </summary>
    [JsonPropertyName("resources")] public IReadOnlyList<NarrativeResource> Resources { get; init; } = Array.Empty<NarrativeResource>();
}

public sealed class NarrativeResource
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("kind")] public NarrativeResourceKind Kind { get; init; }
    [JsonPropertyName("title")] public string Title { get; init; } = string.Empty;
    /// <summary>
    /// Null when the resource opens no other content file.
    /// </summary>
    [JsonPropertyName("contentRef")] public string? ContentRef { get; init; }
}
