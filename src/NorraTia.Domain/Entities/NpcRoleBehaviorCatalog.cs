using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Platform-level catalog tier — defines the baseline behavior contract for one
/// railroad role within one era. Derives from SharedKernel.BaseEntity with
/// no OrganizationId.
///
/// <para>Role codes are open strings (not an enum) because era catalogs roll
/// out incrementally. An enum would force every new era to alter the domain
/// and reship.</para>
///
/// <para>Authority level is the role-level baseline.</para>
/// </summary>
public class NpcRoleBehaviorCatalog : BaseEntity
{
    /// <summary>
    /// Default cadence when a row is seeded without an explicit one.
    /// </summary>
    public const string DefaultEvolutionCadenceJson =
        "{\"warmupEvery\":25,\"warmupUntilStep\":200,\"steadyEvery\":100}";

    /// <summary>
    /// Stable, era-scoped role code (e.g., "engineer", "brakeman").
    /// Non-whitespace.
    /// </summary>
    public string RoleCode { get; private set; } = string.Empty;

    /// <summary>
    /// Era the baseline applies to. Same role may exist across multiple eras with different rows.
    /// </summary>
    public RailroadEra Era { get; private set; }

    /// <summary>
    /// Six-dimension JSON weights, each in [0, 100].
    /// Required keys: riskTolerance, efficiencyFocus, ruleAdherence,
    /// stressResistance, cooperation, learningSpeed.
    /// </summary>
    public string DimensionWeightsJson { get; private set; } = "{}";

    /// <summary>
    /// Decision-menu options for this role + era, as a JSON array.
    /// </summary>
    public string DecisionMenuOptionsJson { get; private set; } = "[]";

    /// <summary>
    /// Baseline risk aversion in [0, 1].
    /// </summary>
    public decimal RiskAversionBaseline { get; private set; }

    /// <summary>
    /// Default authority level the role starts with at activation.
    /// </summary>
    public NpcAuthorityLevel AuthorityLevel { get; private set; }

    /// <summary>
    /// Era-specific evolution cadence as a JSON object.
    /// </summary>
    public string EvolutionCadenceJson { get; private set; } = DefaultEvolutionCadenceJson;

    /// <summary>
    /// Default skill level for NPCs seeded against this role + era.
    /// </summary>
    public NpcSkillLevel DefaultSkillLevel { get; private set; } = NpcSkillLevel.Journeyman;

    /// <summary>
    /// Starter skill-set JSON array (e.g., ["era.operating-rules.v1", "era.phonetic.v1"]).
    /// </summary>
    public string BaselineSkillSetJson { get; private set; } = "[]";

    /// <summary>
    /// Author-facing description. Optional.
    /// </summary>
    public string? Description { get; private set; }

    /// <summary>
    /// Private so rows are built only by Create or by the persistence layer.
    /// </summary>
    private NpcRoleBehaviorCatalog()
    {
        // EF Core constructor — properties set by EF.
    }

    /// <summary>
    /// Required dimension keys.
    /// </summary>
    private static readonly string[] RequiredDimensionFields =
    {
        "riskTolerance",
        "efficiencyFocus",
        "ruleAdherence",
        "stressResistance",
        "cooperation",
        "learningSpeed"
    };

    /// <summary>
    /// Create a new catalog row.
    ///
    /// <para>Invariants enforced:</para>
    /// <list type="bullet">
    ///   <item>RoleCode: non-whitespace</item>
    ///   <item>DimensionWeightsJson: well-formed JSON object with all six required keys, each in [0, 100]</item>
    ///   <item>DecisionMenuOptionsJson: well-formed JSON array</item>
    ///   <item>RiskAversionBaseline: in [0, 1]</item>
    ///   <item>EvolutionCadenceJson, BaselineSkillSetJson, Description: optional with sensible defaults</item>
    /// </list>
    /// </summary>
    public static NpcRoleBehaviorCatalog Create(
        string roleCode,
        RailroadEra era,
        string dimensionWeightsJson,
        string decisionMenuOptionsJson,
        decimal riskAversionBaseline,
        NpcAuthorityLevel authorityLevel,
        string? description = null,
        string? evolutionCadenceJson = null,
        NpcSkillLevel defaultSkillLevel = NpcSkillLevel.Journeyman,
        string? baselineSkillSetJson = null)
    {
        // All checks run before anything is built, so an invalid argument never yields a
        // half-formed row.
        ValidateRoleCode(roleCode);
        ValidateDimensionWeightsJson(dimensionWeightsJson);
        ValidateDecisionMenuOptionsJson(decisionMenuOptionsJson);
        ValidateRiskAversion(riskAversionBaseline);

        var normalisedCadence = NormaliseCadence(evolutionCadenceJson);
        var normalisedSkillSet = NormaliseBaselineSkillSet(baselineSkillSetJson);

        // Stored values are trimmed, but RoleCode is not lower-cased, so "Engineer" and "engineer"
        // are distinct codes.
        return new NpcRoleBehaviorCatalog
        {
            RoleCode = roleCode.Trim(),
            Era = era,
            DimensionWeightsJson = dimensionWeightsJson.Trim(),
            DecisionMenuOptionsJson = decisionMenuOptionsJson.Trim(),
            RiskAversionBaseline = riskAversionBaseline,
            AuthorityLevel = authorityLevel,
            Description = NormaliseOptional(description),
            EvolutionCadenceJson = normalisedCadence,
            DefaultSkillLevel = defaultSkillLevel,
            BaselineSkillSetJson = normalisedSkillSet
        };
    }

    /// <summary>
    /// Replace the dimension weights blob. Full-replace only — the caller passes the complete blob.
    /// </summary>
    public void UpdateDimensionWeights(string dimensionWeightsJson)
    {
        // Validation runs before assignment, so a rejected blob leaves the previous weights in
        // place.
        ValidateDimensionWeightsJson(dimensionWeightsJson);
        DimensionWeightsJson = dimensionWeightsJson.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replace the decision-menu options blob (full replace).
    /// </summary>
    public void UpdateDecisionMenu(string decisionMenuOptionsJson)
    {
        ValidateDecisionMenuOptionsJson(decisionMenuOptionsJson);
        DecisionMenuOptionsJson = decisionMenuOptionsJson.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update the baseline risk aversion in [0, 1].
    /// </summary>
    public void UpdateRiskAversion(decimal riskAversionBaseline)
    {
        ValidateRiskAversion(riskAversionBaseline);
        RiskAversionBaseline = riskAversionBaseline;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update the default authority level for this role + era.
    /// </summary>
    public void UpdateAuthorityLevel(NpcAuthorityLevel authorityLevel)
    {
        AuthorityLevel = authorityLevel;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update the author-facing description (null clears it).
    /// </summary>
    public void UpdateDescription(string? description)
    {
        Description = NormaliseOptional(description);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update the era-specific evolution cadence JSON (full replace).
    /// </summary>
    public void UpdateEvolutionCadence(string evolutionCadenceJson)
    {
        // Whitespace resets the cadence to the default instead of failing.
        EvolutionCadenceJson = NormaliseCadence(evolutionCadenceJson);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update the default skill level for NPCs seeded against this role + era.
    /// </summary>
    public void UpdateDefaultSkillLevel(NpcSkillLevel defaultSkillLevel)
    {
        DefaultSkillLevel = defaultSkillLevel;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Update the baseline skill-set JSON array (full replace).
    /// </summary>
    public void UpdateBaselineSkillSet(string baselineSkillSetJson)
    {
        // Whitespace resets the skill set to an empty array instead of failing.
        BaselineSkillSetJson = NormaliseBaselineSkillSet(baselineSkillSetJson);
        UpdatedAt = DateTime.UtcNow;
    }

    private static void ValidateRoleCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("RoleCode is required", nameof(value));
    }

    private static void ValidateRiskAversion(decimal value)
    {
        if (value < 0m || value > 1m)
            throw new ArgumentException("RiskAversionBaseline must be in [0, 1]", nameof(value));
    }

    /// <summary>
    /// Extra keys beyond the six are allowed and kept; only presence, type and range of the
    /// required ones are checked.
    /// </summary>
    private static void ValidateDimensionWeightsJson(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("DimensionWeightsJson is required", nameof(value));

        System.Text.Json.JsonDocument doc;
        try
        {
            // Parsed separately from the checks below so that only parse failures are rewrapped
            // and the ArgumentExceptions keep their own messages.
            doc = System.Text.Json.JsonDocument.Parse(value);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new ArgumentException(
                "DimensionWeightsJson must be well-formed JSON: " + ex.Message,
                nameof(value));
        }

        // Disposes the pooled buffers behind the document on every path, including the throws
        // inside.
        using (doc)
        {
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                throw new ArgumentException(
                    "DimensionWeightsJson must be a JSON object",
                    nameof(value));

            foreach (var field in RequiredDimensionFields)
            {
                if (!doc.RootElement.TryGetProperty(field, out var prop))
                    throw new ArgumentException(
                        $"DimensionWeightsJson missing required field '{field}'",
                        nameof(value));

                if (prop.ValueKind != System.Text.Json.JsonValueKind.Number)
                    throw new ArgumentException(
                        $"DimensionWeightsJson field '{field}' must be a number",
                        nameof(value));

                // Fractional weights such as 42.5 pass; bounds are inclusive, so 0 and 100 are
                // valid.
                var numeric = prop.GetDouble();
                if (numeric < 0.0 || numeric > 100.0)
                    throw new ArgumentException(
                        $"DimensionWeightsJson field '{field}' must be in [0, 100]",
                        nameof(value));
            }
        }
    }

    private static void ValidateDecisionMenuOptionsJson(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("DecisionMenuOptionsJson is required", nameof(value));

        try
        {
            // Only the root kind is checked; array elements may be any JSON value and the array
            // may be empty.
            using var doc = System.Text.Json.JsonDocument.Parse(value);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                throw new ArgumentException(
                    "DecisionMenuOptionsJson must be a JSON array",
                    nameof(value));
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new ArgumentException(
                "DecisionMenuOptionsJson must be well-formed JSON: " + ex.Message,
                nameof(value));
        }
    }

    private static string? NormaliseOptional(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static string NormaliseCadence(string? value)
    {
        // Null or blank input returns the default cadence: warmup every 25 steps until step 200,
        // then every 100.
        if (string.IsNullOrWhiteSpace(value))
            return DefaultEvolutionCadenceJson;

        try
        {
            // Only the root kind is checked; the keys and values inside the cadence object are not
            // validated.
            using var doc = System.Text.Json.JsonDocument.Parse(value);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
                throw new ArgumentException(
                    "EvolutionCadenceJson must be a JSON object",
                    nameof(value));
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new ArgumentException(
                "EvolutionCadenceJson must be well-formed JSON: " + ex.Message,
                nameof(value));
        }

        return value.Trim();
    }

    private static string NormaliseBaselineSkillSet(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "[]";

        try
        {
            // Elements are not checked, so the array may hold non-string entries.
            using var doc = System.Text.Json.JsonDocument.Parse(value);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                throw new ArgumentException(
                    "BaselineSkillSetJson must be a JSON array",
                    nameof(value));
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new ArgumentException(
                "BaselineSkillSetJson must be well-formed JSON: " + ex.Message,
                nameof(value));
        }

        return value.Trim();
    }
}
