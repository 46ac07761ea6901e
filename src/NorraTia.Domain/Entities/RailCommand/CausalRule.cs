/*
 * Defines a library causal rule that can be versioned. The row carries its trigger, era gate,
 * probability, behavior-tree JSON and lifecycle status. Create runs every validator before
 * building the row and trims or normalises the text values. Each mutator re-runs the same
 * validator for the field it changes, so the rules that hold at creation still hold after any
 * update. Version grows only when the behavior tree or the trigger spec is replaced. Probability,
 * transparency, reset policy and era changes touch UpdatedAt only.
 */
using System.Text.Json;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Base library causal rule. Rows with a null OrganizationId are platform-global.
///
/// Per-tenant tuning lives in CausalRuleOverride.
/// </summary>
public class CausalRule : BaseEntity
{
    /// <summary>Rule identifier.</summary>
    public string Slug { get; private set; } = string.Empty;

    /// <summary>
    /// Starts at 1. Only UpdateBehaviorTree and UpdateTriggerSpec add one to it.
    /// </summary>
    public int Version { get; private set; } = 1;

    /// <summary>
    /// Publisher code.
    /// </summary>
    public string PublisherCode { get; private set; } = string.Empty;

    public BridgeKind BridgeKind { get; private set; }

    /// <summary>Era gate — rule applies only to eras in [EraMin, EraMax].</summary>
    public RailroadEra? EraMin { get; private set; }
    public RailroadEra? EraMax { get; private set; }

    /// <summary>
    /// JSON object describing what the rule applies to.
    /// </summary>
    public string AppliesToJson { get; private set; } = "{}";

    public TriggerKind TriggerKind { get; private set; }
    public string TriggerSpecJson { get; private set; } = string.Empty;
    /// <summary>
    /// Kept within the inclusive range 0 to 1 by ValidateProbability, both in Create and in
    /// UpdateProbability.
    /// </summary>
    public decimal Probability { get; private set; } = 1.0m;
    public string? ProbabilityConditionJson { get; private set; }
    public Transparency Transparency { get; private set; }

    /// <summary>JSON behavior tree.</summary>
    public string BehaviorTreeJson { get; private set; } = string.Empty;

    /// <summary>
    /// Create passes Never unless the caller chooses another policy.
    /// </summary>
    public AccumulatorResetPolicy ResetPolicy { get; private set; } = AccumulatorResetPolicy.Never;

    public string? Description { get; private set; }
    public string? CitationJson { get; private set; }
    /// <summary>
    /// Create never sets this, so a new rule keeps the enum's default value until Activate or
    /// Deprecate is called.
    /// </summary>
    public CausalRuleStatus Status { get; private set; }

    /// <summary>
    /// Null = platform-global library rule. Set only on rows seeded
    /// specifically for one organization.
    /// </summary>
    public Guid? OrganizationId { get; private set; }

    private CausalRule() { }

    public static CausalRule Create(
        string slug,
        string publisherCode,
        BridgeKind bridgeKind,
        TriggerKind triggerKind,
        string triggerSpecJson,
        string behaviorTreeJson,
        RailroadEra? eraMin = null,
        RailroadEra? eraMax = null,
        decimal probability = 1.0m,
        string? appliesToJson = null,
        string? probabilityConditionJson = null,
        Transparency transparency = Transparency.Visible,
        AccumulatorResetPolicy resetPolicy = AccumulatorResetPolicy.Never,
        string? description = null,
        string? citationJson = null,
        Guid? organizationId = null)
    {
        // Every check runs before any state is built, so a single bad argument throws and no
        // half-validated rule is returned.
        ValidateRequired(slug, nameof(slug));
        ValidateRequired(publisherCode, nameof(publisherCode));
        ValidateProbability(probability);
        ValidateEraRange(eraMin, eraMax);
        ValidateJsonObject(triggerSpecJson, nameof(triggerSpecJson));
        ValidateBehaviorTreeJson(behaviorTreeJson);
        // The optional JSON values are checked only when they are supplied. AppliesToJson and
        // ProbabilityConditionJson must be JSON objects, while CitationJson may be any well-formed
        // JSON value.
        if (appliesToJson is not null) ValidateJsonObject(appliesToJson, nameof(appliesToJson));
        if (probabilityConditionJson is not null) ValidateJsonObject(probabilityConditionJson, nameof(probabilityConditionJson));
        if (citationJson is not null) ValidateJson(citationJson, nameof(citationJson));

        // A null AppliesToJson is stored as "{}", an empty object, so the column is never null.
        // Description is turned to null when it is blank.
        return new CausalRule
        {
            Slug = slug.Trim(),
            PublisherCode = publisherCode.Trim(),
            BridgeKind = bridgeKind,
            EraMin = eraMin,
            EraMax = eraMax,
            AppliesToJson = appliesToJson?.Trim() ?? "{}",
            TriggerKind = triggerKind,
            TriggerSpecJson = triggerSpecJson.Trim(),
            Probability = probability,
            ProbabilityConditionJson = probabilityConditionJson?.Trim(),
            BehaviorTreeJson = behaviorTreeJson.Trim(),
            Transparency = transparency,
            ResetPolicy = resetPolicy,
            Description = NormaliseOptional(description),
            CitationJson = citationJson?.Trim(),
            OrganizationId = organizationId,
        };
    }

    public void Activate()
    {
        // Deprecation is one-way through this method: once a rule is Deprecated, Activate refuses
        // it. Calling Activate on a rule that is already Active just refreshes UpdatedAt.
        if (Status == CausalRuleStatus.Deprecated)
            throw new InvalidOperationException("Cannot activate a deprecated rule");
        Status = CausalRuleStatus.Active;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// This has no guard, so it works from any status. Calling it again only refreshes UpdatedAt.
    /// </summary>
    public void Deprecate()
    {
        Status = CausalRuleStatus.Deprecated;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Replaces the behavior tree and bumps Version.</summary>
    public void UpdateBehaviorTree(string behaviorTreeJson)
    {
        ValidateBehaviorTreeJson(behaviorTreeJson);
        BehaviorTreeJson = behaviorTreeJson.Trim();
        // The tree is validated before Version changes, so a rejected tree leaves both the JSON
        // and the Version as they were.
        Version += 1;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateTriggerSpec(TriggerKind triggerKind, string triggerSpecJson)
    {
        ValidateJsonObject(triggerSpecJson, nameof(triggerSpecJson));
        TriggerKind = triggerKind;
        TriggerSpecJson = triggerSpecJson.Trim();
        Version += 1;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Unlike the tree and trigger updates, this leaves Version unchanged.
    /// </summary>
    public void UpdateProbability(decimal probability)
    {
        ValidateProbability(probability);
        Probability = probability;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetTransparency(Transparency transparency)
    {
        Transparency = transparency;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetResetPolicy(AccumulatorResetPolicy resetPolicy)
    {
        ResetPolicy = resetPolicy;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// The range is checked before either bound is assigned, so an inverted pair leaves the old
    /// window in place.
    /// </summary>
    public void UpdateEraRange(RailroadEra? eraMin, RailroadEra? eraMax)
    {
        ValidateEraRange(eraMin, eraMax);
        EraMin = eraMin;
        EraMax = eraMax;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Both bounds are inclusive, and a missing bound is open. For example, with EraMin set and
    /// EraMax null, every era from EraMin upward passes.
    /// </summary>
    public bool AppliesToEra(RailroadEra era)
    {
        if (EraMin.HasValue && era < EraMin.Value) return false;
        if (EraMax.HasValue && era > EraMax.Value) return false;
        return true;
    }

    private static void ValidateRequired(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException($"{name} is required", name);
    }

    private static void ValidateProbability(decimal value)
    {
        if (value < 0m || value > 1m)
            throw new ArgumentException("Probability must be in [0, 1]", nameof(value));
    }

    private static void ValidateEraRange(RailroadEra? min, RailroadEra? max)
    {
        // The check applies only when both bounds are given. One-sided ranges are always accepted.
        if (min.HasValue && max.HasValue && min.Value > max.Value)
            throw new ArgumentException("EraMin must be <= EraMax when both are specified");
    }

    private static void ValidateJson(string value, string name)
    {
        // The document is parsed only to prove the text is well-formed and is disposed at once. A
        // JsonException is rethrown as an ArgumentException that names the parameter.
        try { using var _ = JsonDocument.Parse(value); }
        catch (JsonException ex) { throw new ArgumentException($"{name} must be well-formed JSON: {ex.Message}", name); }
    }

    private static void ValidateJsonObject(string value, string name)
    {
        ValidateJson(value, name);
        // The text is parsed a second time because ValidateJson does not return its document. At
        // this point the text is known to be valid, so this parse only reads the root kind.
        using var doc = JsonDocument.Parse(value);
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new ArgumentException($"{name} must be a JSON object", name);
    }

    /// <summary>
    /// These are the only root node kinds accepted for a behavior tree. The nodes below the root
    /// are not checked here.
    /// </summary>
    private static readonly string[] AllowedRootKinds =
        ["Sequence", "Selector", "Parallel", "Repeat", "Probabilistic"];

    private static void ValidateBehaviorTreeJson(string value)
    {
        ValidateJsonObject(value, nameof(BehaviorTreeJson));

        using var doc = JsonDocument.Parse(value);
        // A root with no "kind" property, or with a "kind" that is not a string (such as a
        // number), is rejected before the allowed list is consulted.
        if (!doc.RootElement.TryGetProperty("kind", out var kindProp) ||
            kindProp.ValueKind != JsonValueKind.String)
        {
            throw new ArgumentException(
                "BehaviorTreeJson root must have a string 'kind' property");
        }
        var rootKind = kindProp.GetString();
        // Array.IndexOf uses string equality, so the match is case-sensitive: "sequence" fails
        // where "Sequence" passes.
        if (Array.IndexOf(AllowedRootKinds, rootKind) < 0)
        {
            throw new ArgumentException(
                $"BehaviorTreeJson root kind '{rootKind}' must be one of " +
                $"{string.Join(", ", AllowedRootKinds)}");
        }
    }

    /// <summary>
    /// Both null and whitespace-only text become null. Any other text is trimmed.
    /// </summary>
    private static string? NormaliseOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
