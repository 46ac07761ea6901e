using System.Text.Json;

namespace NorraTia.Domain.RailCommand.Rules;

/// <summary>
/// A single event rule within a ruleset. Rules are stored as structured data inside the
/// ruleset JSONB document — they are not first-class rows. See schema.dbml ->
/// ruleset_schema for the field contract.
/// </summary>
public sealed class RuleDefinition
{
    /// <summary>Human-readable rule name, e.g. "Comet_Restricted_Slow".</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Free-text explanation of the rule's intent and edge conditions.</summary>
    public string? Description { get; init; }

    /// <summary>AI event type, TelemetryTick, Predictive, or CrewShield.</summary>
    public TriggerType Trigger { get; init; }

    /// <summary>
    /// Python expression string evaluated against current performance KPIs plus the
    /// trains curated technical_specs and flat features attributes, e.g.
    /// "current_speed &lt;= ebv * 0.85 AND (last_10s_power_std &gt; 15 OR time_in_restricted_zone &gt; 5)".
    /// </summary>
    public string Condition { get; init; } = string.Empty;

    /// <summary>Operational intervention code, e.g. "LOG", "NOTIFY", "APPLY_LIMITED", "EMERGENCY_BRAKING".</summary>
    public ActionType Action { get; init; }

    /// <summary>
    /// Action payload: target limits, intensities. Action-type-specific, e.g.
    /// { "target_limit": 10 } or { "intensity": "light_application", "duration_sec": 1.5 }.
    /// </summary>
    public Dictionary<string, JsonElement>? ActionParams { get; init; }

    /// <summary>Execution tier, Immediate (real-time controls) or Advisory (audio prompts, notifications).</summary>
    public ActionTier Tier { get; init; }

    /// <summary>Cross-line arbitration policy.</summary>
    public ActionConflictPolicy ConflictPolicy { get; init; }

    /// <summary>Contextual applicability — roles, train classes, signaling systems, weather.</summary>
    public RuleAppliesTo? AppliesTo { get; init; }

    /// <summary>
    /// Rule-resolution tie-break only. Orthogonal to Tier and ConflictPolicy — never
    /// encode arbitration policy in priority. See schema.dbml -> rules Note.
    /// </summary>
    public int Priority { get; init; }

    /// <summary>False suppresses the rule without removing it from the blob.</summary>
    public bool Enabled { get; init; } = true;
}
