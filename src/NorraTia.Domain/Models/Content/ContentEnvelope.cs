/*
 * A top-level content document mapped to and from JSON. It holds identity, optional renderer
 * hints, world-state read/write key lists, metadata, supported renderers, an abstract body,
 * endings, scoring and debrief. The renderers list passes through RendererListConverter, which
 * maps the lowercase tokens text, babylon and ue5 to ContentRendererId and back, and rejects
 * anything else with a JsonException. SelectRenderer then picks one renderer from that list,
 * preferring Ue5, then Babylon, then Text, and can be limited to the caller's available set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums.Content;

namespace NorraTia.Domain.Models.Content;

public sealed class ContentEnvelope
{
    [JsonPropertyName("envelope")]
    public ContentIdentity Envelope { get; init; } = new();

    [JsonPropertyName("rendererHints")]
    public ContentRendererHints? RendererHints { get; init; }

    [JsonPropertyName("worldStateReferences")]
    public ContentWorldStateRefs? WorldStateReferences { get; init; }

    [JsonPropertyName("metadata")]
    public ContentMetadata Metadata { get; init; } = new();

    [JsonPropertyName("renderers")]
    [JsonConverter(typeof(RendererListConverter))]
    public IReadOnlyList<ContentRendererId> Renderers { get; init; }
        = System.Array.Empty<ContentRendererId>();

    /// <summary>
    /// default! only suppresses the nullable warning; the property stays null until a deserializer
    /// or initializer sets a concrete ContentBody.
    /// </summary>
    [JsonPropertyName("content")]
    public ContentBody Content { get; init; } = default!;

    [JsonPropertyName("endings")]
    public IReadOnlyList<ContentEnding> Endings { get; init; }
        = System.Array.Empty<ContentEnding>();

    [JsonPropertyName("scoring")]
    public ContentScoring? Scoring { get; init; }

    [JsonPropertyName("debrief")]
    public ContentDebrief? Debrief { get; init; }

    /// <summary>
    /// Walks the fixed order Ue5, Babylon, Text and returns the first renderer that the envelope
    /// lists and, when available is given, that the caller also supports; a null available applies
    /// no filter. If nothing matches, including when Renderers is empty, the result is Text even if
    /// the envelope does not list it. Example: Renderers [text, babylon] with available {Text}
    /// skips Ue5 (not listed) and Babylon (not available), then returns Text.
    /// </summary>
    public ContentRendererId SelectRenderer(IReadOnlyCollection<ContentRendererId>? available = null)
    {
        foreach (var candidate in new[] { ContentRendererId.Ue5, ContentRendererId.Babylon, ContentRendererId.Text })
        {
            if (!Renderers.Contains(candidate)) continue;
            if (available is not null && !available.Contains(candidate)) continue;
            return candidate;
        }
        return ContentRendererId.Text;
    }
}

public sealed class ContentIdentity
{
    [JsonPropertyName("id")]
    public Guid Id { get; init; }

    [JsonPropertyName("slug")]
    public string Slug { get; init; } = string.Empty;

    [JsonPropertyName("version")]
    public int Version { get; init; } = 1;

    [JsonPropertyName("schemaVersion")]
    public string SchemaVersion { get; init; } = "1.0";

    [JsonPropertyName("contentType")]
    [JsonConverter(typeof(JsonStringEnumConverter<ContentType>))]
    public ContentType ContentType { get; init; }

    [JsonPropertyName("publisher")]
    public string Publisher { get; init; } = string.Empty;

    /// <summary>
    /// Both underscore-prefixed fields are nullable, so documents without them still deserialize.
    /// </summary>
    [JsonPropertyName("_payloadMode")]
    public ContentPayloadMode? PayloadMode { get; init; }

    [JsonPropertyName("_contentHash")]
    public string? ContentHash { get; init; }
}

public sealed class ContentRendererHints
{
    [JsonPropertyName("text")]
    public JsonElement? Text { get; init; }

    [JsonPropertyName("babylon")]
    public JsonElement? Babylon { get; init; }

    [JsonPropertyName("ue5")]
    public JsonElement? Ue5 { get; init; }
}

public sealed class ContentWorldStateRefs
{
    [JsonPropertyName("reads")]
    public IReadOnlyList<string> Reads { get; init; } = System.Array.Empty<string>();

    [JsonPropertyName("writes")]
    public IReadOnlyList<string> Writes { get; init; } = System.Array.Empty<string>();
}

public sealed class RendererListConverter : JsonConverter<IReadOnlyList<ContentRendererId>>
{
    /// <summary>
    /// Expects the reader positioned on StartArray and consumes tokens up to the matching EndArray,
    /// leaving the reader on it. Any non-string entry, including a nested value, throws, and
    /// reaching the end of input first throws as unterminated. Duplicates are kept, so
    /// ["text","text"] yields two Text entries.
    /// </summary>
    public override IReadOnlyList<ContentRendererId> Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray)
            throw new JsonException("Expected a JSON array for 'renderers'.");

        var list = new List<ContentRendererId>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray) return list;
            if (reader.TokenType != JsonTokenType.String)
                throw new JsonException("Expected string renderer tokens in 'renderers'.");

            var token = reader.GetString();
            list.Add(MapToken(token));
        }
        throw new JsonException("Unterminated 'renderers' array.");
    }

    public override void Write(
        Utf8JsonWriter writer, IReadOnlyList<ContentRendererId> value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        foreach (var id in value)
            writer.WriteStringValue(MapId(id));
        writer.WriteEndArray();
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so "UE5" or a null token throws.
    /// </summary>
    private static ContentRendererId MapToken(string? token) => token switch
    {
        "text" => ContentRendererId.Text,
        "babylon" => ContentRendererId.Babylon,
        "ue5" => ContentRendererId.Ue5,
        _ => throw new JsonException($"Unknown renderer token '{token}'. Expected text|babylon|ue5.")
    };

    private static string MapId(ContentRendererId id) => id switch
    {
        ContentRendererId.Text => "text",
        ContentRendererId.Babylon => "babylon",
        ContentRendererId.Ue5 => "ue5",
        _ => throw new JsonException($"Unknown renderer id '{id}'.")
    };
}
