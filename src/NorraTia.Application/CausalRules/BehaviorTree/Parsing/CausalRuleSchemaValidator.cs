/*
 * Checks behavior-tree JSON text against a JSON Schema embedded in the assembly, and reports
 * problems as a list of messages instead of exceptions. The schema is loaded and parsed once, on
 * the first call to Validate, through a Lazy. Validate parses the text, evaluates it with list
 * output, and Collect walks the nested results to gather every error along with its instance
 * location.
 */
using System;
using System.Reflection;
using System.Text.Json;
using Json.Schema;

namespace NorraTia.Application.CausalRules.BehaviorTree.Parsing;

/// <summary>
/// ADR-0190 — JSON-Schema validation of causal-rule behavior-tree JSON against the embedded
/// <c>causal-rule.schema.json</c>, using the JsonSchema.Net library.
/// </summary>
public static class CausalRuleSchemaValidator
{
    private const string SchemaResourceName = "NorraTia.Application.CausalRules.BehaviorTree.Parsing.causal-rule.schema.json";

    /// <summary>
    /// Lazy uses thread-safe initialization by default, so concurrent first calls load the schema
    /// only once. A missing resource surfaces as an exception from the first Validate call.
    /// </summary>
    private static readonly Lazy<JsonSchema> Schema = new(LoadEmbeddedSchema);

    /// <summary>
    /// Validates <paramref name="behaviorTreeJson"/> against the embedded causal-rule schema.
    /// Parse/validation failures are returned as errors so callers can surface them.
    /// </summary>
    public static CausalRuleSchemaValidationResult Validate(string behaviorTreeJson)
    {
        if (string.IsNullOrWhiteSpace(behaviorTreeJson))
            return new CausalRuleSchemaValidationResult(false, new[] { "BehaviorTreeJson is empty" });

        JsonElement instance;
        try
        {
            using var doc = JsonDocument.Parse(behaviorTreeJson);
            // The root is cloned because the JsonDocument is disposed at the end of the block, and
            // an element taken from a disposed document can't be used.
            instance = doc.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            return new CausalRuleSchemaValidationResult(false, new[] { $"json-parse: {ex.Message}" });
        }

        var results = Schema.Value.Evaluate(instance, new EvaluationOptions { OutputFormat = OutputFormat.List });
        if (results.IsValid)
            return new CausalRuleSchemaValidationResult(true, Array.Empty<string>());

        var errors = new System.Collections.Generic.List<string>();
        Collect(results, errors);
        // A failed evaluation can carry no error messages, so a generic message makes sure an
        // invalid result always has at least one.
        if (errors.Count == 0)
            errors.Add("Behavior tree failed schema validation");
        return new CausalRuleSchemaValidationResult(false, errors);
    }

    private static void Collect(EvaluationResults results, System.Collections.Generic.List<string> errors)
    {
        if (results.HasErrors && results.Errors is not null)
        {
            foreach (var (keyword, message) in results.Errors)
                errors.Add($"{results.InstanceLocation}: {keyword} {message}".Trim());
        }
        foreach (var child in results.Details)
            Collect(child, errors);
    }

    private static JsonSchema LoadEmbeddedSchema()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(SchemaResourceName)
            ?? throw new InvalidOperationException($"Embedded schema '{SchemaResourceName}' not found");
        // The schema is read synchronously by blocking on the ValueTask, so the Lazy factory can
        // stay a plain synchronous method.
        return JsonSchema.FromStream(stream).AsTask().GetAwaiter().GetResult();
    }
}
