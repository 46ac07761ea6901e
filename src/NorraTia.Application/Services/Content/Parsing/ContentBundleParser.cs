using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Json.Schema;
using NorraTia.Application.Interfaces.Content;
using NorraTia.Domain.Enums.Content;
using NorraTia.Domain.Models.Content;
using NorraTia.Domain.Models.Content.RuleShape;
using NorraTia.Domain.Models.Content.SlideShape;

namespace NorraTia.Application.Services.Content.Parsing;

/// <summary>
/// Default <see cref="IContentBundleParser"/>. Two-stage validation:
///   1. JSON-schema validation against <c>Schemas/content-bundle.schema.json</c>, an embedded
///      resource shipped with this assembly. Catches shape errors (missing envelope,
///      mismatched contentType, malformed metadata).
///   2. Semantic checks the schema cannot express: a text renderer should be declared,
///      and a content body must have been deserialized.
///
/// Stateless — all per-call state lives in the <see cref="ContentBundleParseResult"/> the call
/// returns. No persistence side effects: the caller decides whether to persist a draft.
/// </summary>
public sealed class ContentBundleParser : IContentBundleParser
{
    private const string SchemaResourceName =
        "NorraTia.Application.Schemas.content-bundle.schema.json";

    /// <summary>
    /// Loaded on first parse; if the resource is missing, every access to Value rethrows the cached
    /// exception.
    /// </summary>
    private static readonly Lazy<JsonSchema> BundleSchema = new(LoadEmbeddedSchema);

    // Web defaults plus case-insensitive property names, skipped comments and trailing
    // commas, since bundles are hand-edited. The converter dispatches body deserialization
    // by contentType: ContentEnvelope.Content is typed as the abstract ContentBody, so
    // without it the body would not be materialized.
    private static readonly JsonSerializerOptions DeserializerOptions = BuildOptions();

    public Task<ContentBundleParseResult> ParseAsync(string uploadedJson, CancellationToken ct)
    {
        var issues = new List<ContentParseIssue>();

        // (1) JSON parse.
        JsonElement root;
        try
        {
            // Only JsonException is caught; a null uploadedJson makes Parse throw
            // ArgumentNullException to the caller.
            using var doc = JsonDocument.Parse(uploadedJson, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            // Clone the root element so it stays valid after the document is disposed.
            root = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            issues.Add(new ContentParseIssue("$", ContentParseSeverity.Error, "json-parse", ex.Message));
            return Task.FromResult(new ContentBundleParseResult(null, issues));
        }

        // (2) JSON Schema validation. List output lets us surface every violation, not just the
        // first one — admins fixing a bundle want the full error set.
        var schemaOptions = new EvaluationOptions { OutputFormat = OutputFormat.List };
        // Schema errors do not stop parsing; deserialization still runs so its issues are reported
        // alongside them.
        var schemaResult = BundleSchema.Value.Evaluate(root, schemaOptions);
        if (!schemaResult.IsValid)
        {
            ExtractSchemaErrors(schemaResult, issues);
        }

        // (3) Envelope deserialization. Dispatches the body to its concrete DTO by
        // contentType — see ContentEnvelopeConverter.
        ContentEnvelope? envelope;
        // The converter throws JsonException for a missing or unknown contentType, so these end up
        // here as "deserialize" issues.
        try
        {
            // Deserialize from the JsonElement so the bundle text is not parsed again.
            envelope = JsonSerializer.Deserialize<ContentEnvelope>(root, DeserializerOptions);
        }
        catch (JsonException ex)
        {
            issues.Add(new ContentParseIssue("$", ContentParseSeverity.Error, "deserialize", ex.Message));
            return Task.FromResult(new ContentBundleParseResult(null, issues));
        }

        if (envelope is null)
        {
            issues.Add(new ContentParseIssue(
                "$", ContentParseSeverity.Error, "deserialize-null",
                "Content envelope deserialized to null"));
            return Task.FromResult(new ContentBundleParseResult(null, issues));
        }

        // (4) Semantic checks the schema cannot express.
        ValidateSemantic(envelope, issues);

        // A non-null envelope may still come with Error issues; callers must check the issue list,
        // not just the envelope.
        return Task.FromResult(new ContentBundleParseResult(envelope, issues));
    }

    /// <summary>
    /// Semantic pass over an already-deserialized envelope.
    /// </summary>
    private static void ValidateSemantic(ContentEnvelope envelope, List<ContentParseIssue> issues)
    {
        // The text renderer should be declared so Control-tier devices can fall back to
        // the text-only renderer.
        if (envelope.Renderers.Count > 0
            && !envelope.Renderers.Contains(ContentRendererId.Text))
        {
            issues.Add(new ContentParseIssue(
                "$.renderers", ContentParseSeverity.Warning, "no-text-renderer",
                "renderers should include 'text' so the envelope degrades gracefully on Control-tier devices"));
        }

        // Body presence: a missing or non-object body leaves Content null.
        if (envelope.Content is null)
        {
            issues.Add(new ContentParseIssue(
                "$.content", ContentParseSeverity.Error, "missing-body",
                $"No content body deserialized for contentType '{envelope.Envelope.ContentType}'"));
        }
    }

    /// <summary>
    /// Extract error messages from the schema validation results, deduplicated on
    /// the (path, kind, message) triple so the same violation reported twice in the
    /// list output does not surface twice.
    /// </summary>
    private static void ExtractSchemaErrors(EvaluationResults schemaResult, List<ContentParseIssue> issues)
    {
        // Tuples compare by value, so identical path, kind and message collapse to one issue.
        var seen = new HashSet<(string Path, string Kind, string Message)>();

        foreach (var leaf in schemaResult.Details)
        {
            if (leaf.HasErrors && leaf.Errors != null)
            {
                // A missing instance location is reported against the root "$".
                var path = leaf.InstanceLocation?.ToString() ?? "$";
                foreach (var (kind, message) in leaf.Errors)
                {
                    var key = (path, kind, message);
                    if (seen.Add(key))
                    {
                        issues.Add(new ContentParseIssue(
                            path, ContentParseSeverity.Error, $"schema-{kind}", message));
                    }
                }
            }
        }

        // Defensive: an invalid result without any reported errors still gets a generic
        // issue so the bundle isn't silently admitted.
        if (!schemaResult.IsValid && issues.Count == 0)
        {
            // The count check covers the whole list, so this only fires when nothing at all was
            // reported before.
            issues.Add(new ContentParseIssue(
                "$", ContentParseSeverity.Error, "schema",
                "JSON schema validation failed (no specific errors reported)"));
        }
    }

    private static JsonSerializerOptions BuildOptions()
    {
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters = { new ContentEnvelopeConverter() },
        };
    }

    private static JsonSchema LoadEmbeddedSchema()
    {
        var assembly = typeof(ContentBundleParser).Assembly;
        using var stream = assembly.GetManifestResourceStream(SchemaResourceName);
        if (stream is null)
        {
            // List the embedded resources so a renamed or missing resource shows the
            // available manifest names.
            var names = string.Join(", ", assembly.GetManifestResourceNames());
            throw new InvalidOperationException(
                $"Embedded resource '{SchemaResourceName}' not found in {assembly.FullName}. "
                + $"Available resources: [{names}]");
        }

        // JsonSchema.FromStream is async; the schema is loaded once inside the lazy
        // initialization, so blocking here only affects the first caller.
        var task = JsonSchema.FromStream(stream);
        // Blocking on the lookup is done once within the Lazy, whose default mode also lets only
        // one thread run it.
        var awaiter = task.AsTask().GetAwaiter();
        return awaiter.GetResult();
    }
}
