/*
 * Holds one tenant's override for a single signal mast: when its JSON trigger matches, the signal
 * shows ResultingAspect under the given OverrideType. Create checks that the ids, name and trigger
 * are present and limits OverrideType to Replace, Restrict or Upgrade, then returns an active
 * rule. Update is a partial patch where each null argument leaves its field unchanged, and
 * Activate and Deactivate toggle IsActive. Priority is stored as given, with no range check.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// A user-defined signaling rule used to override default signal behavior when
/// the rule's trigger condition is met. Rules carry a priority — higher wins
/// when multiple rules target the same signal.
/// </summary>
public class CustomSignalingRule : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid SignalId { get; private set; }
    public virtual LayoutSignalMast Signal { get; private set; } = null!;

    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public int Priority { get; private set; } = 100;
    public bool IsActive { get; private set; } = true;

    public Guid ResultingAspectId { get; private set; }
    public virtual PrototypeSignalAspect ResultingAspect { get; private set; } = null!;

    /// <summary>Replace | Restrict | Upgrade.</summary>
    public string OverrideType { get; private set; } = "Replace";

    /// <summary>JSON trigger condition tree evaluated by RuleConditionEvaluator.</summary>
    public string TriggerJson { get; private set; } = string.Empty;

    /// <summary>Optional secondary JSON condition.</summary>
    public string? ConditionJson { get; private set; }

    private CustomSignalingRule() { }

    public static CustomSignalingRule Create(
        Guid organizationId,
        Guid signalId,
        string name,
        Guid resultingAspectId,
        string triggerJson,
        string overrideType = "Replace",
        int priority = 100,
        string? description = null,
        string? conditionJson = null)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));
        if (signalId == Guid.Empty)
            throw new ArgumentException("Signal ID is required", nameof(signalId));
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required", nameof(name));
        if (resultingAspectId == Guid.Empty)
            throw new ArgumentException("Resulting aspect ID is required", nameof(resultingAspectId));
        if (string.IsNullOrWhiteSpace(triggerJson))
            throw new ArgumentException("Trigger JSON is required", nameof(triggerJson));
        // The comparison is ordinal and case-sensitive, so "replace" or "REPLACE" is rejected.
        if (overrideType != "Replace" && overrideType != "Restrict" && overrideType != "Upgrade")
            throw new ArgumentException("Override type must be Replace, Restrict, or Upgrade", nameof(overrideType));

        // Name, trigger and condition are stored exactly as passed, without trimming, and
        // CreatedAt is stamped here.
        return new CustomSignalingRule
        {
            OrganizationId = organizationId,
            SignalId = signalId,
            Name = name,
            ResultingAspectId = resultingAspectId,
            TriggerJson = triggerJson,
            OverrideType = overrideType,
            Priority = priority,
            Description = description,
            ConditionJson = conditionJson,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Update(
        string? name = null,
        string? description = null,
        int? priority = null,
        Guid? resultingAspectId = null,
        string? overrideType = null,
        string? triggerJson = null,
        string? conditionJson = null)
    {
        // Because null means "leave unchanged", Update cannot set Description or ConditionJson
        // back to null, though an empty string is accepted; name and trigger are not checked for
        // blank values here as they are in Create.
        if (name != null) Name = name;
        if (description != null) Description = description;
        if (priority != null) Priority = priority.Value;
        if (resultingAspectId != null) ResultingAspectId = resultingAspectId.Value;
        if (overrideType != null)
        {
            // Same case-sensitive whitelist as Create; an invalid value throws after the name,
            // description, priority and aspect passed in this call have already been assigned.
            if (overrideType != "Replace" && overrideType != "Restrict" && overrideType != "Upgrade")
                throw new ArgumentException("Override type must be Replace, Restrict, or Upgrade", nameof(overrideType));
            OverrideType = overrideType;
        }
        if (triggerJson != null) TriggerJson = triggerJson;
        if (conditionJson != null) ConditionJson = conditionJson;

        // UpdatedAt changes on every call, even when every argument is null.
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        // Neither method checks the current state, so repeating one still refreshes UpdatedAt.
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }
}
