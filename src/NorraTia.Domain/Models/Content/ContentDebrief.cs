/*
 * Post-play debrief data: an optional optimal-path string and a list of educational notes, which
 * is empty by default.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content;

public sealed class ContentDebrief
{
    [JsonPropertyName("optimalPath")]
    public string? OptimalPath { get; init; }

    [JsonPropertyName("educationalNotes")]
    public IReadOnlyList<ContentEducationalNote> EducationalNotes { get; init; }
        = System.Array.Empty<ContentEducationalNote>();
}

public sealed class ContentEducationalNote
{
    [JsonPropertyName("note")]
    public string Note { get; init; } = string.Empty;

    /// <summary>
    /// Kept as raw JSON, so a reference may have any JSON shape; it is null when absent.
    /// </summary>
    [JsonPropertyName("reference")]
    public JsonElement? Reference { get; init; }
}
