using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content.RuleShape;

/// <summary>
/// The procedure content shape: a checklist of ordered steps, each optionally pinned to a player
/// action or skippable in arcade mode, with optional completion effects, plus an optional abort
/// condition.
/// </summary>
public sealed class ProcedureContent : ContentBody
{
    [JsonPropertyName("steps")] public IReadOnlyList<ProcedureStep> Steps { get; init; } = Array.Empty<ProcedureStep>();
    [JsonPropertyName("abortOn")] public ProcedureAbort? AbortOn { get; init; }
}

public sealed class ProcedureStep
{
    [JsonPropertyName("id")] public string Id { get; init; } = string.Empty;
    [JsonPropertyName("label")] public string Label { get; init; } = string.Empty;
    /// <summary>
    /// Whole seconds; defaults to 0 when the JSON omits it.
    /// </summary>
    [JsonPropertyName("durationSeconds")] public int DurationSeconds { get; init; }
    /// <summary>
    /// Kept as raw JSON because its shape varies; null when the step is not tied to a player
    /// action.
    /// </summary>
    [JsonPropertyName("playerAction")] public JsonElement? PlayerAction { get; init; }
    /// <summary>
    /// True lets the step be skipped in arcade mode.
    /// </summary>
    [JsonPropertyName("arcadeSkip")] public bool ArcadeSkip { get; init; }
    [JsonPropertyName("effects")] public IReadOnlyList<ContentEffect> Effects { get; init; } = Array.Empty<ContentEffect>();
    [JsonPropertyName("autoAdvance")] public bool AutoAdvance { get; init; }
    [JsonPropertyName("narrative")] public string? Narrative { get; init; }
}

public sealed class ProcedureAbort
{
    /// <summary>
    /// Defaults to an empty condition so an abort block is never left without one.
    /// </summary>
    [JsonPropertyName("condition")] public ContentCondition Condition { get; init; } = new();
    [JsonPropertyName("narrative")] public string? Narrative { get; init; }
}
