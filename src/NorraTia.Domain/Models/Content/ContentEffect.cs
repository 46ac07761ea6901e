/*
 * One world-state change: Set names the target, Value holds raw JSON, and Op carries a
 * ContentEffectOp value.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums.Content;

namespace NorraTia.Domain.Models.Content;

public sealed class ContentEffect
{
    [JsonPropertyName("set")]
    public string Set { get; init; } = string.Empty;

    /// <summary>
    /// This is non-nullable, so a missing value leaves a default JsonElement whose ValueKind is
    /// Undefined.
    /// </summary>
    [JsonPropertyName("value")]
    public JsonElement Value { get; init; }

    [JsonPropertyName("op")]
    public ContentEffectOp Op { get; init; }
}
