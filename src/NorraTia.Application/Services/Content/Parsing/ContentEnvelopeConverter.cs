using System.Text.Json;
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums.Content;
using NorraTia.Domain.Models.Content;
using NorraTia.Domain.Models.Content.RuleShape;
using NorraTia.Domain.Models.Content.SlideShape;

namespace NorraTia.Application.Services.Content.Parsing;

/// <summary>
/// Custom <see cref="JsonConverter{T}"/> that materializes a <see cref="ContentEnvelope"/>
/// whose <see cref="ContentEnvelope.Content"/> is a concrete body type rather than the abstract
/// <see cref="ContentBody"/> base. <see cref="System.Text.Json.JsonSerializer"/> cannot pick
/// the body type on its own, so this converter selects it from the envelope's content type.
/// </summary>
/// <remarks>
/// Dispatch is by <see cref="ContentType"/> read eagerly from
/// <c>root.envelope.contentType</c>. The converter does not fail if the body is missing — that
/// semantic check is the parser's job, since the parser also reports the issue to the
/// caller rather than aborting deserialization on a nullable body.
/// </remarks>
public sealed class ContentEnvelopeConverter : JsonConverter<ContentEnvelope>
{
    public override ContentEnvelope Read(
        ref Utf8JsonReader reader,
        Type            typeToConvert,
        JsonSerializerOptions options)
    {
        // Buffers the whole envelope object so its properties can be read in any order, whatever
        // order the bundle lists them.
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // Eager type discovery: the body shape is driven by a request field, which must be
        // read before we know which concrete type to materialize. An unknown or unmapped
        // contentType throws rather than returning null.
        var contentType = ReadContentType(root);

        // Clone options without THIS converter so the eager-deserialize calls below
        // (envelope shell + body subtree) do not re-enter Read(). Inherits every other
        // option — naming policy, case-insensitivity — so the two passes behave alike.
        var innerOptions = CloneWithout(options);

        // Deserialized from the raw text with innerOptions; passing the original options would
        // call Read again and recurse.
        var shell = JsonSerializer.Deserialize<EnvelopeShell>(root.GetRawText(), innerOptions)
            ?? throw new JsonException("Content envelope deserialized to null.");

        // Body. root.GetRawText() round-trips the JSON; the additional allocation is
        // negligible on admin-driven seeding paths.
        const string bodyPropertyName = "content";
        ContentBody? body = null;
        // A null or non-object "content" leaves body null without error, so the parser reports
        // "missing-body" instead. Only the lowercase name is matched here, unlike the
        // case-insensitive shell.
        if (root.TryGetProperty(bodyPropertyName, out var bodyElement)
            && bodyElement.ValueKind == JsonValueKind.Object)
        {
            body = DeserializeBody(contentType, bodyElement.GetRawText(), innerOptions);
        }

        return new ContentEnvelope
        {
            Envelope = shell.Envelope,
            Metadata = shell.Metadata,
            Renderers = shell.Renderers,
            RendererHints = shell.RendererHints,
            WorldStateReferences = shell.WorldStateReferences,
            Content = body,
            Scoring = shell.Scoring,
            Endings = shell.Endings,
            Debrief = shell.Debrief,
        };
    }

    public override void Write(
        Utf8JsonWriter     writer,
        ContentEnvelope    value,
        JsonSerializerOptions options)
    {
        // Mirror what Read consumes. Body is typed as the abstract ContentBody — emit it
        // via the runtime-type overload so the concrete body's properties are written.
        var outerOptions = CloneWithout(options);

        // Eager shell first, then merge-in the body. This avoids hand-rolling a writer
        // call for every envelope field while still keeping the body subtree separate
        // (the shell object intentionally omits `Content`).
        var shellJson = JsonSerializer.Serialize(new EnvelopeShell
        {
            Envelope = value.Envelope,
            Metadata = value.Metadata,
            Renderers = value.Renderers,
            RendererHints = value.RendererHints,
            WorldStateReferences = value.WorldStateReferences,
            Scoring = value.Scoring,
            Endings = value.Endings,
            Debrief = value.Debrief,
        }, outerOptions);

        // Reparsed so each shell property can be copied into the outer writer before "content" is
        // appended.
        using var shellDoc = JsonDocument.Parse(shellJson);

        writer.WriteStartObject();
        foreach (var property in shellDoc.RootElement.EnumerateObject())
        {
            property.WriteTo(writer);
        }

        // Always written, as null when absent, so output carries the same key Read looks for.
        writer.WritePropertyName("content");
        if (value.Content is null)
        {
            writer.WriteNullValue();
        }
        else
        {
            // Use the runtime type so the concrete body shape is written, with the same
            // options as the shell.
            JsonSerializer.Serialize(writer, value.Content, value.Content.GetType(), outerOptions);
        }
        writer.WriteEndObject();
    }

    /// <summary>
    /// Reads <c>root.envelope.contentType</c> as a <see cref="ContentType"/> enum value.
    /// Case-insensitive to absorb fixture authors who lowercase the discriminator.
    /// </summary>
    private static ContentType ReadContentType(JsonElement root)
    {
        if (!root.TryGetProperty("envelope", out var envelope)
            || !envelope.TryGetProperty("contentType", out var contentTypeElement)
            || contentTypeElement.ValueKind != JsonValueKind.String)
        {
            throw new JsonException(
                "Content envelope is missing 'envelope.contentType'.");
        }

        var raw = contentTypeElement.GetString();
        // Parsing also accepts numeric strings, so "0" maps to whatever member has that value.
        if (!Enum.TryParse<ContentType>(raw, ignoreCase: true, out var contentType))
        {
            throw new JsonException(
                $"Unknown contentType '{raw}'.");
        }

        return contentType;
    }

    /// <summary>Dispatches a JSON body to its concrete CLR shape by <see cref="ContentType"/>.</summary>
    private static ContentBody DeserializeBody(
        ContentType          contentType,
        string               rawJson,
        JsonSerializerOptions options)
    {
        // A new ContentType member must be added here, or its bundles fail with the "no body
        // shape" exception.
        ContentBody? body = contentType switch
        {
            ContentType.Procedure     => JsonSerializer.Deserialize<ProcedureContent>  (rawJson, options),
            ContentType.Event         => JsonSerializer.Deserialize<EventContent>      (rawJson, options),
            ContentType.Narrative     => JsonSerializer.Deserialize<NarrativeContent>  (rawJson, options),
            ContentType.Briefing      => JsonSerializer.Deserialize<BriefingContent>   (rawJson, options),
            ContentType.Tutorial      => JsonSerializer.Deserialize<TutorialContent>   (rawJson, options),
            ContentType.DailyChallenge => JsonSerializer.Deserialize<DailyChallengeContent>(rawJson, options),
            ContentType.ColdOpen      => JsonSerializer.Deserialize<ColdOpenContent>   (rawJson, options),
            _ => throw new JsonException(
                $"No body shape registered for contentType '{contentType}'."),
        };

        // A JSON null body is screened out earlier, so this guards deserializers that return null
        // anyway.
        return body ?? throw new JsonException(
            $"Content body for '{contentType}' deserialized to null.");
    }

    /// <summary>
    /// Clones serializer options with THIS converter removed so the inner (eager) deserialize
    /// calls do not re-enter <see cref="Read"/> and recurse.
    /// </summary>
    private static JsonSerializerOptions CloneWithout(JsonSerializerOptions options)
    {
        var clone = new JsonSerializerOptions(options);
        // Walks backwards so RemoveAt does not shift entries still to be checked; removes every
        // instance, not just the first.
        for (var i = clone.Converters.Count - 1; i >= 0; i--)
        {
            if (clone.Converters[i] is ContentEnvelopeConverter)
            {
                clone.Converters.RemoveAt(i);
            }
        }
        return clone;
    }

    /// <summary>
    /// Envelope minus the polymorphic <c>content</c> field. Deserialized eagerly inside
    /// <see cref="Read"/> so the converter does not need to drive <c>Utf8JsonReader</c>
    /// manually — both the shell and the body go through their own
    /// <c>JsonSerializer.Deserialize</c> call.
    /// </summary>
    private sealed class EnvelopeShell
    {
        [JsonPropertyName("envelope")]
        public ContentIdentity Envelope { get; init; } = new();

        [JsonPropertyName("metadata")]
        public ContentMetadata Metadata { get; init; } = new();

        // Renderer ids are read element by element through RendererListConverter.
        [JsonPropertyName("renderers")]
        [System.Text.Json.Serialization.JsonConverter(typeof(RendererListConverter))]
        public IReadOnlyList<ContentRendererId> Renderers { get; init; } = [];

        [JsonPropertyName("rendererHints")]
        public ContentRendererHints? RendererHints { get; init; }

        [JsonPropertyName("worldStateReferences")]
        public ContentWorldStateRefs? WorldStateReferences { get; init; }

        [JsonPropertyName("scoring")]
        public ContentScoring? Scoring { get; init; }

        [JsonPropertyName("endings")]
        public IReadOnlyList<ContentEnding> Endings { get; init; } = [];

        [JsonPropertyName("debrief")]
        public ContentDebrief? Debrief { get; init; }
    }
}
