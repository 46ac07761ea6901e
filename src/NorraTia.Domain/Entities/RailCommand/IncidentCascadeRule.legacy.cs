/*
 * Converts one IncidentCascadeRule into an active CausalRule. It builds a trigger spec and a
 * behavior tree as JSON text and passes them to CausalRule.Create with the legacy era, probability
 * and description. The legacy cascade JSON is embedded unchanged, so the migration needs no
 * knowledge of its shape. That JSON must still parse, or Migrate throws before any rule is
 * created.
 */
using System.Text;
using System.Text.Json;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Mechanical, data-only migration of the legacy flat cascade clause into CausalRule.
/// </summary>
public static class IncidentCascadeRuleMigration
{
    public const string PublisherCode = "PRIDADOR-LLC";

    public static CausalRule Migrate(IncidentCascadeRule legacy)
    {
        ArgumentNullException.ThrowIfNull(legacy);

        // For example, trigger type "SignalFault" with Id 42 gives the slug
        // "legacy-incident-signalfault-42".
        var rule = CausalRule.Create(
            slug: $"legacy-incident-{legacy.TriggerEventType.ToLowerInvariant()}-{legacy.Id}",
            publisherCode: PublisherCode,
            bridgeKind: BridgeKind.IncidentCascade,
            triggerKind: TriggerKind.Event,
            triggerSpecJson: BuildTriggerSpec(legacy),
            behaviorTreeJson: BuildBehaviorTree(legacy.CascadeJson),
            eraMin: legacy.EraMin,
            eraMax: legacy.EraMax,
            probability: legacy.Probability,
            transparency: Transparency.Visible,
            resetPolicy: AccumulatorResetPolicy.Never,
            description: legacy.Description
        );
        rule.Activate();
        return rule;
    }

    private static string BuildTriggerSpec(IncidentCascadeRule legacy)
    {
        using var stream = new MemoryStream();
        // The inner using disposes the writer, which flushes its buffer into the stream before
        // ToArray reads it. Reading inside the block could return truncated output.
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteString("kind", "Event");
            w.WriteStartArray("eventTypes");
            w.WriteStringValue(legacy.TriggerEventType);
            w.WriteEndArray();
            // The result has the shape
            // {"kind":"Event","eventTypes":[<trigger>],"severityMin":"<Severity text>"}, with
            // exactly one event type.
            w.WriteString("severityMin", legacy.Severity.ToString());
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static string BuildBehaviorTree(string cascadeJson)
    {
        // Payload only — copied through, never interpreted.
        using var doc = JsonDocument.Parse(cascadeJson);
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream))
        {
            w.WriteStartObject();
            w.WriteString("kind", "Sequence");
            // children is written as an empty array, and the legacy payload sits beside it under
            // legacyCascadeJson.
            w.WriteStartArray("children");
            w.WriteEndArray();
            w.WritePropertyName("legacyCascadeJson");
            doc.RootElement.WriteTo(w);
            w.WriteEndObject();
        }
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
