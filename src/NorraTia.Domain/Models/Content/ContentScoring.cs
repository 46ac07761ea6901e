/*
 * Scoring settings: weighted components over named variables, a list of tiers and an optional par
 * score. Both lists default to empty.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content;

public sealed class ContentScoring
{
    [JsonPropertyName("components")]
    public IReadOnlyList<ContentScoringComponent> Components { get; init; }
        = System.Array.Empty<ContentScoringComponent>();

    [JsonPropertyName("tiers")]
    public IReadOnlyList<ContentScoringTier> Tiers { get; init; }
        = System.Array.Empty<ContentScoringTier>();

    [JsonPropertyName("parScore")]
    public int? ParScore { get; init; }
}

public sealed class ContentScoringComponent
{
    [JsonPropertyName("variable")]
    public string Variable { get; init; } = string.Empty;

    /// <summary>
    /// Weight is a double, and Invert is false whenever the JSON omits it.
    /// </summary>
    [JsonPropertyName("weight")]
    public double Weight { get; init; }

    [JsonPropertyName("invert")]
    public bool Invert { get; init; }
}
