/*
 * Models one rule attached to a layout, either as a local addition or as an override of a catalog
 * SystemRule, and the only stored difference between the two is whether BaseSystemRuleId is set.
 * CreateLocal and CreateOverride both run ValidateCommonInputs, then build the row with trimmed
 * text, whitespace-only optional text collapsed to null, IsActive set to true, and an
 * OverrideReason that is null or non-null to match. Besides the public OrganizationId, only
 * content, source link, activity, priority, metadata and override reason can change after
 * creation, and each mutator that changes a value stamps UpdatedAt with the UTC time.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>Per-Layout override or addition layered on the SystemRule catalog.
/// Override-ness encoded by BaseSystemRuleId != null (local additions have null).</summary>
public class LayoutRule : BaseEntity, ITenantEntity
{
    /// <summary>
    /// The only property with a public setter; neither factory checks it, unlike LayoutId.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    /// <summary>
    /// Fixed at creation: no method here changes it, so a rule cannot switch between local and
    /// override after it is built.
    /// </summary>
    public Guid? BaseSystemRuleId { get; private set; }
    public string RuleNumber { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string TriggerType { get; private set; } = string.Empty;
    public string ActionType { get; private set; } = string.Empty;
    /// <summary>
    /// Required and trimmed on every write; the code here never parses it and stores only the
    /// trimmed text.
    /// </summary>
    public string ConditionExpressionText { get; private set; } = string.Empty;
    public Guid? PrimarySourceSectionId { get; private set; }
    public DateOnly? EffectiveFrom { get; private set; }
    public DateOnly? EffectiveTo { get; private set; }
    /// <summary>
    /// Must be non-negative and is 100 when the caller gives none; zero is accepted by both the
    /// factories and UpdatePriority.
    /// </summary>
    public int Priority { get; private set; }
    public bool IsActive { get; private set; }
    /// <summary>
    /// Stored untrimmed, but a null, empty or whitespace-only value becomes null in the factories
    /// and in UpdateContent.
    /// </summary>
    public string? ActionParamsJson { get; private set; }
    /// <summary>
    /// The factories set this to null when it is blank, but UpdateCaseyMetadata rejects blank
    /// input, so once set it cannot be cleared through this class.
    /// </summary>
    public string? CaseyMetadataJson { get; private set; }

    /// <summary>Nullable. Local (non-override) rules have null; overrides require a non-null,
    /// non-empty justification (guardrailed in the factory and UpdateOverrideReason).</summary>
    public string? OverrideReason { get; private set; }

    // Navigation properties for included relations.
    public virtual SystemRule? BaseSystemRule { get; private set; }
    public virtual RuleSourceSection? PrimarySourceSection { get; private set; }

    /// <summary>True when this row is an override layered on a SystemRule.</summary>
    public bool IsOverride => BaseSystemRuleId.HasValue;

    /// <summary>True when this row is a Layout-local addition (no base SystemRule). Derived flag —
    /// there is no IsLocal column.</summary>
    public bool IsLocal => !BaseSystemRuleId.HasValue;

    /// <summary>
    /// Private, so code outside the class must build rows through CreateLocal or CreateOverride,
    /// which validate before constructing.
    /// </summary>
    private LayoutRule() { }

    public static LayoutRule CreateLocal(
        Guid organizationId,
        Guid layoutId,
        string ruleNumber,
        string name,
        string triggerType,
        string actionType,
        string conditionExpressionText,
        string? description = null,
        Guid? primarySourceSectionId = null,
        DateOnly? effectiveFrom = null,
        DateOnly? effectiveTo = null,
        int priority = 100,
        string? actionParamsJson = null,
        string? caseyMetadataJson = null)
    {
        // The shared checks run first, so a bad common field throws before anything is built; for
        // example, an EffectiveTo one day before EffectiveFrom throws here.
        ValidateCommonInputs(layoutId, ruleNumber, name, triggerType, actionType, conditionExpressionText, effectiveFrom, effectiveTo, priority);
        // BaseSystemRuleId and OverrideReason are both null here, which makes IsLocal true and
        // makes UpdateOverrideReason throw later.
        return new LayoutRule
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            BaseSystemRuleId = null,
            RuleNumber = ruleNumber.Trim(),
            Name = name.Trim(),
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            TriggerType = triggerType.Trim(),
            ActionType = actionType.Trim(),
            PrimarySourceSectionId = primarySourceSectionId,
            EffectiveFrom = effectiveFrom,
            EffectiveTo = effectiveTo,
            Priority = priority,
            IsActive = true,
            ConditionExpressionText = conditionExpressionText.Trim(),
            ActionParamsJson = string.IsNullOrWhiteSpace(actionParamsJson) ? null : actionParamsJson,
            CaseyMetadataJson = string.IsNullOrWhiteSpace(caseyMetadataJson) ? null : caseyMetadataJson,
            OverrideReason = null
        };
    }

    public static LayoutRule CreateOverride(
        Guid organizationId,
        Guid layoutId,
        Guid baseSystemRuleId,
        string overrideReason,
        string ruleNumber,
        string name,
        string triggerType,
        string actionType,
        string conditionExpressionText,
        string? description = null,
        Guid? primarySourceSectionId = null,
        DateOnly? effectiveFrom = null,
        DateOnly? effectiveTo = null,
        int priority = 100,
        string? actionParamsJson = null,
        string? caseyMetadataJson = null)
    {
        // Common checks run before the override-specific ones, so with both a blank name and an
        // empty base id the caller sees the name error.
        ValidateCommonInputs(layoutId, ruleNumber, name, triggerType, actionType, conditionExpressionText, effectiveFrom, effectiveTo, priority);
        if (baseSystemRuleId == Guid.Empty)
        {
            throw new ArgumentException("BaseSystemRuleId is required for an override", nameof(baseSystemRuleId));
        }
        // Whitespace-only reasons are rejected; an accepted reason is trimmed before storage, so
        // every override carries a non-empty justification.
        if (string.IsNullOrWhiteSpace(overrideReason))
        {
            throw new ArgumentException("OverrideReason is required for an override", nameof(overrideReason));
        }

        return new LayoutRule
        {
            OrganizationId = organizationId,
            LayoutId = layoutId,
            BaseSystemRuleId = baseSystemRuleId,
            RuleNumber = ruleNumber.Trim(),
            Name = name.Trim(),
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            TriggerType = triggerType.Trim(),
            ActionType = actionType.Trim(),
            PrimarySourceSectionId = primarySourceSectionId,
            EffectiveFrom = effectiveFrom,
            EffectiveTo = effectiveTo,
            Priority = priority,
            IsActive = true,
            ConditionExpressionText = conditionExpressionText.Trim(),
            ActionParamsJson = string.IsNullOrWhiteSpace(actionParamsJson) ? null : actionParamsJson,
            CaseyMetadataJson = string.IsNullOrWhiteSpace(caseyMetadataJson) ? null : caseyMetadataJson,
            OverrideReason = overrideReason.Trim()
        };
    }

    /// <summary>
    /// Throws ArgumentException naming the first failing parameter, checked in the order listed, so
    /// only one error is reported per call.
    /// </summary>
    private static void ValidateCommonInputs(
        Guid layoutId,
        string ruleNumber,
        string name,
        string triggerType,
        string actionType,
        string conditionExpressionText,
        DateOnly? effectiveFrom,
        DateOnly? effectiveTo,
        int priority)
    {
        if (layoutId == Guid.Empty)
        {
            throw new ArgumentException("LayoutId is required", nameof(layoutId));
        }
        if (string.IsNullOrWhiteSpace(ruleNumber))
        {
            throw new ArgumentException("RuleNumber is required", nameof(ruleNumber));
        }
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Name is required", nameof(name));
        }
        if (string.IsNullOrWhiteSpace(triggerType))
        {
            throw new ArgumentException("TriggerType is required", nameof(triggerType));
        }
        if (string.IsNullOrWhiteSpace(actionType))
        {
            throw new ArgumentException("ActionType is required", nameof(actionType));
        }
        if (string.IsNullOrWhiteSpace(conditionExpressionText))
        {
            throw new ArgumentException("ConditionExpressionText is required", nameof(conditionExpressionText));
        }
        // Checked only when both bounds are present; equal dates pass, and either bound on its own
        // is left open.
        if (effectiveFrom.HasValue && effectiveTo.HasValue && effectiveTo.Value < effectiveFrom.Value)
        {
            throw new ArgumentException("EffectiveTo must be on or after EffectiveFrom", nameof(effectiveTo));
        }
        if (priority < 0)
        {
            throw new ArgumentException("Priority must be non-negative", nameof(priority));
        }
    }

    /// <summary>
    /// Replaces name, description, condition and action params together; no method here edits
    /// RuleNumber, TriggerType, ActionType or the effective range. Passing a blank description or
    /// actionParamsJson clears that field to null.
    /// </summary>
    public void UpdateContent(string name, string? description, string conditionExpressionText, string? actionParamsJson)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Name is required", nameof(name));
        }
        if (string.IsNullOrWhiteSpace(conditionExpressionText))
        {
            throw new ArgumentException("ConditionExpressionText is required", nameof(conditionExpressionText));
        }

        Name = name.Trim();
        Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        ConditionExpressionText = conditionExpressionText.Trim();
        ActionParamsJson = string.IsNullOrWhiteSpace(actionParamsJson) ? null : actionParamsJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only sets a link; passing Guid.Empty throws, so this method cannot clear the link to null.
    /// </summary>
    public void LinkPrimarySource(Guid sectionId)
    {
        if (sectionId == Guid.Empty)
        {
            throw new ArgumentException("Section id is required", nameof(sectionId));
        }

        PrimarySourceSectionId = sectionId;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Does nothing when the rule is already active and leaves UpdatedAt unchanged, so repeated
    /// calls do not look like edits.
    /// </summary>
    public void Activate()
    {
        if (IsActive)
        {
            return;
        }
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mirror of Activate: UpdatedAt moves only when IsActive actually changes from true to false.
    /// </summary>
    public void Deactivate()
    {
        if (!IsActive)
        {
            return;
        }
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Stores the JSON untrimmed and unparsed; a null or whitespace string throws instead of
    /// clearing the field.
    /// </summary>
    public void UpdateCaseyMetadata(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            throw new ArgumentException("Metadata JSON is required", nameof(json));
        }
        CaseyMetadataJson = json;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdatePriority(int priority)
    {
        if (priority < 0)
        {
            throw new ArgumentException("Priority must be non-negative", nameof(priority));
        }
        Priority = priority;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>Self-consistency guard: OverrideReason is only valid on override rows (BaseSystemRuleId
    /// != null) and must be non-empty.</summary>
    public void UpdateOverrideReason(string reason)
    {
        // The kind check comes before the reason check, so a local rule throws
        // InvalidOperationException even when the reason is valid.
        if (!BaseSystemRuleId.HasValue)
        {
            throw new InvalidOperationException("OverrideReason is only valid on override rules (BaseSystemRuleId must be non-null)");
        }
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException("OverrideReason is required", nameof(reason));
        }
        OverrideReason = reason.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
