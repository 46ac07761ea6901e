/*
 * A JSON-bound predicate on the variable named by Var, with optional equals, gt, lt, in, exists
 * and matches operators. Operand values stay as raw JsonElement, so no type conversion happens
 * during deserialization, and a null means the operator was absent.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content;

public sealed class ContentCondition
{
    [JsonPropertyName("var")]
    public string? Var { get; init; }

    [JsonPropertyName("equals")]
    public JsonElement? EqualsValue { get; init; }

    [JsonPropertyName("gt")]
    public JsonElement? GreaterThan { get; init; }

    [JsonPropertyName("lt")]
    public JsonElement? LessThan { get; init; }

    [JsonPropertyName("in")]
    public IReadOnlyList<JsonElement>? In { get; init; }

    [JsonPropertyName("exists")]
    public bool? Exists { get; init; }

    [JsonPropertyName("matches")]
    public string? Matches { get; init; }
}
