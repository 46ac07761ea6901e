/*
 * Defines a tenant's override of one base causal rule within a scope given by a code and an
 * optional reference id. An override can replace the behavior tree or the probability, or switch
 * the rule off with DisabledFlag. Create validates the scope code, the probability range and the
 * JSON form before it builds the row.
 */
using System.Text.Json;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

/// <summary>
/// Per-tenant override of a base CausalRule.
///
/// A disabled override silences the rule for that scope without affecting other organizations.
/// </summary>
public class CausalRuleOverride : BaseEntity
{
    public Guid TenantId { get; private set; }
    public Guid BaseCausalRuleId { get; private set; }

    /// <summary>
    /// Free-form scope kind code.
    /// </summary>
    public string ScopeKindCode { get; private set; } = string.Empty;

    public Guid? ScopeRefId { get; private set; }

    public string? BehaviorTreeJsonOverride { get; private set; }
    public decimal? ProbabilityOverride { get; private set; }
    /// <summary>
    /// When true, the rule is silenced for this tenant's scope.
    /// </summary>
    public bool DisabledFlag { get; private set; }
    public string? Note { get; private set; }

    private CausalRuleOverride() { }

    public static CausalRuleOverride Create(
        Guid tenantId,
        Guid baseRuleId,
        string scopeKindCode,
        Guid? scopeRefId,
        string? behaviorTreeJsonOverride = null,
        decimal? probabilityOverride = null,
        bool disabledFlag = false,
        string? note = null)
    {
        // Only the scope code is required. The tenant and base rule ids are stored as given.
        if (string.IsNullOrWhiteSpace(scopeKindCode))
            throw new ArgumentException("scopeKindCode is required", nameof(scopeKindCode));
        // This is checked only when a value is present. Null means the base rule's probability
        // still applies, and 0 and 1 are both allowed.
        if (probabilityOverride is { } prob && (prob < 0m || prob > 1m))
            throw new ArgumentException("ProbabilityOverride must be in [0, 1]", nameof(probabilityOverride));
        // Only well-formed JSON is required here. Unlike CausalRule, an override tree is not
        // checked to be an object or to have an allowed root kind.
        if (behaviorTreeJsonOverride is not null)
            ValidateJson(behaviorTreeJsonOverride);

        return new CausalRuleOverride
        {
            TenantId = tenantId,
            BaseCausalRuleId = baseRuleId,
            ScopeKindCode = scopeKindCode.Trim(),
            ScopeRefId = scopeRefId,
            BehaviorTreeJsonOverride = behaviorTreeJsonOverride?.Trim(),
            ProbabilityOverride = probabilityOverride,
            DisabledFlag = disabledFlag,
            Note = string.IsNullOrWhiteSpace(note) ? null : note.Trim(),
        };
    }

    private static void ValidateJson(string value)
    {
        try { using var _ = JsonDocument.Parse(value); }
        catch (JsonException ex) { throw new ArgumentException($"BehaviorTreeJsonOverride must be well-formed JSON: {ex.Message}", nameof(value)); }
    }
}
