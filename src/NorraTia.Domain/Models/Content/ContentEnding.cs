/*
 * An ending tied to a ContentCondition, with optional narrative text and a rating. Condition
 * defaults to an empty condition rather than null.
 */
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content;

public sealed class ContentEnding
{
    [JsonPropertyName("condition")]
    public ContentCondition Condition { get; init; } = new();

    [JsonPropertyName("narrative")]
    public string? Narrative { get; init; }

    [JsonPropertyName("rating")]
    public ContentEndingRating Rating { get; init; }
}
