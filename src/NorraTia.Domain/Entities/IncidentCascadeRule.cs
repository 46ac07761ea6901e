using System.Text.Json;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Organization-level cascade rule. Each rule fires on arrival of a specific
/// <see cref="OperationalEvent"/> type and yields 0..N follow-on cascade steps.
/// Era gates (<see cref="EraMin"/> / <see cref="EraMax"/>) restrict the rule
/// to an inclusive band of eras.
/// </summary>
public class IncidentCascadeRule : BaseEntity
{
    /// <summary>
    /// The <see cref="OperationalEvent.EventType"/> string that triggers this rule
    /// (e.g. <c>"defect_observed"</c>). Stored as a string
    /// rather than an enum so new events can be wired without a schema migration.
    /// </summary>
    public string TriggerEventType { get; private set; } = string.Empty;

    /// <summary>Severity tier applied to chains opened by this rule.</summary>
    public IncidentSeverity Severity { get; private set; }

    /// <summary>Inclusive lower bound for the era band this rule is active in. Null = no lower bound.</summary>
    public RailroadEra? EraMin { get; private set; }

    /// <summary>Inclusive upper bound for the era band this rule is active in. Null = no upper bound.</summary>
    public RailroadEra? EraMax { get; private set; }

    /// <summary>Probability the rule fires when its trigger event arrives, in [0, 1].</summary>
    public decimal Probability { get; private set; }

    /// <summary>
    /// JSON array of cascade steps. The rule entity only validates that the value
    /// is a JSON array and stores the raw JSON so cascade contents can evolve
    /// without a migration. Suggested step shape:
    /// <code>
    /// [
    ///   { "kind": "speed_restriction", "delayMinutes": 0,   "durationMinutes": 30, "severity": "minor" },
    ///   { "kind": "joint_inspection",  "delayMinutes": 60,  "durationMinutes": 90, "severity": "minor" },
    ///   { "kind": "joint_replacement", "delayMinutes": 120, "durationMinutes": 0,  "severity": "major" }
    /// ]
    /// </code>
    /// </summary>
    public string CascadeJson { get; private set; } = "[]";

    /// <summary>Optional description of the rule.</summary>
    public string? Description { get; private set; }

    /// <summary>
    /// Creation and every update validate first, so a stored rule always has a non-empty trigger, a
    /// probability in [0, 1], an array-shaped CascadeJson and an ordered era band.
    /// </summary>
    private IncidentCascadeRule() { } // EF Core constructor

    public static IncidentCascadeRule Create(
        string triggerEventType,
        IncidentSeverity severity,
        decimal probability,
        string cascadeJson,
        RailroadEra? eraMin = null,
        RailroadEra? eraMax = null,
        string? description = null)
    {
        ValidateTriggerEventType(triggerEventType);
        ValidateProbability(probability);
        ValidateCascadeJson(cascadeJson);
        ValidateEraRange(eraMin, eraMax);

        return new IncidentCascadeRule
        {
            TriggerEventType = triggerEventType.Trim(),
            Severity = severity,
            EraMin = eraMin,
            EraMax = eraMax,
            Probability = probability,
            CascadeJson = cascadeJson.Trim(),
            Description = NormaliseOptional(description)
        };
    }

    public void UpdateEraRange(RailroadEra? eraMin, RailroadEra? eraMax)
    {
        ValidateEraRange(eraMin, eraMax);
        EraMin = eraMin;
        EraMax = eraMax;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateProbability(decimal probability)
    {
        ValidateProbability(probability);
        Probability = probability;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateCascade(string cascadeJson)
    {
        ValidateCascadeJson(cascadeJson);
        CascadeJson = cascadeJson.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateDescription(string? description)
    {
        Description = NormaliseOptional(description);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Predicate used to decide whether a rule's era gate admits a chain
    /// originating in the given era. Returns true when both ends
    /// of the band are null (rule unconstrained), or when the era falls inside
    /// the inclusive band.
    /// </summary>
    public bool AppliesToEra(RailroadEra era)
    {
        // Either bound may be null and is then ignored, e.g. EraMin set with EraMax null admits
        // that era and every later one.
        if (EraMin is { } min && era < min) return false;
        if (EraMax is { } max && era > max) return false;
        return true;
    }

    private static void ValidateTriggerEventType(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("TriggerEventType is required", nameof(value));
    }

    private static void ValidateProbability(decimal value)
    {
        // Both ends are inclusive, so 0 and 1 are accepted.
        if (value < 0m || value > 1m)
            throw new ArgumentException("Probability must be in [0, 1]", nameof(value));
    }

    private static void ValidateCascadeJson(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("CascadeJson is required", nameof(value));

        // The ArgumentException thrown inside is not a JsonException, so it passes through the
        // catch unchanged.
        try
        {
            // Only the root kind is checked; the array elements are not validated, and an empty
            // array is accepted.
            using var doc = JsonDocument.Parse(value);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                throw new ArgumentException("CascadeJson must be a JSON array of cascade steps", nameof(value));
        }
        catch (JsonException ex)
        {
            throw new ArgumentException($"CascadeJson must be well-formed JSON: {ex.Message}", nameof(value));
        }
    }

    private static void ValidateEraRange(RailroadEra? eraMin, RailroadEra? eraMax)
    {
        // Equal bounds are allowed and give a band of a single era.
        if (eraMin.HasValue && eraMax.HasValue && eraMin.Value > eraMax.Value)
            throw new ArgumentException("EraMin must be <= EraMax when both are specified");
    }

    private static string? NormaliseOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
