/*
 * Holds one rule of a system rulebook for an organization: what triggers it, what action it takes,
 * the condition text, a priority and an optional effective date window. Create checks the required
 * text, the date order and the priority, then stores trimmed values and starts the rule active.
 * Each later method checks only the fields it touches and stamps UpdatedAt when it changes
 * something. No method here changes RuleNumber or EffectiveFrom after creation. The end date can
 * be replaced freely through UpdateTriggerActionAndEnd, while CloseEffectiveTo can only move it
 * earlier.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class SystemRule : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }

    public Guid SystemRulebookId { get; private set; }
    public string RuleNumber { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }

    public string TriggerType { get; private set; } = string.Empty;
    public string ActionType { get; private set; } = string.Empty;
    /// <summary>
    /// Optional link to a source section. Create accepts any value, including Guid.Empty, but
    /// LinkPrimarySource rejects Guid.Empty.
    /// </summary>
    public Guid? PrimarySourceSectionId { get; private set; }

    /// <summary>
    /// Either bound may be null. When both are set, EffectiveTo may equal EffectiveFrom, which
    /// gives a one-day window.
    /// </summary>
    public DateOnly? EffectiveFrom { get; private set; }
    public DateOnly? EffectiveTo { get; private set; }
    /// <summary>
    /// Never negative: Create and UpdatePriority both reject values below zero, and Create defaults
    /// to 100.
    /// </summary>
    public int Priority { get; private set; }
    public bool IsActive { get; private set; }

    /// <summary>
    /// Required and stored trimmed. Create and UpdateContent both reject blank text.
    /// </summary>
    public string ConditionExpressionText { get; private set; } = string.Empty;
    /// <summary>
    /// These JSON strings are stored exactly as given, without trimming; null, empty or
    /// whitespace-only input is stored as null.
    /// </summary>
    public string? ActionParamsJson { get; private set; }
    public string? AppliesToJson { get; private set; }
    public string? CaseyMetadataJson { get; private set; }

    public virtual SystemRulebook SystemRulebook { get; private set; } = null!;
    public virtual RuleSourceSection? PrimarySourceSection { get; private set; }

    /// <summary>
    /// Private, so code outside the class must go through Create to get a validated rule.
    /// </summary>
    private SystemRule() { }

    public static SystemRule Create(
        Guid organizationId,
        Guid systemRulebookId,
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
        string? appliesToJson = null,
        string? caseyMetadataJson = null)
    {
        if (string.IsNullOrWhiteSpace(ruleNumber)) throw new ArgumentException("RuleNumber is required", nameof(ruleNumber));
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(triggerType)) throw new ArgumentException("TriggerType is required", nameof(triggerType));
        if (string.IsNullOrWhiteSpace(actionType)) throw new ArgumentException("ActionType is required", nameof(actionType));
        if (string.IsNullOrWhiteSpace(conditionExpressionText)) throw new ArgumentException("ConditionExpressionText is required", nameof(conditionExpressionText));
        // The order check runs only when both dates are given. A to date one day before the from
        // date throws, and the same day passes.
        if (effectiveFrom.HasValue && effectiveTo.HasValue && effectiveTo.Value < effectiveFrom.Value)
            throw new ArgumentException("EffectiveTo must be on or after EffectiveFrom", nameof(effectiveTo));
        if (priority < 0) throw new ArgumentException("Priority must be non-negative", nameof(priority));

        return new SystemRule
        {
            OrganizationId = organizationId,
            SystemRulebookId = systemRulebookId,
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
            AppliesToJson = string.IsNullOrWhiteSpace(appliesToJson) ? null : appliesToJson,
            CaseyMetadataJson = string.IsNullOrWhiteSpace(caseyMetadataJson) ? null : caseyMetadataJson,
        };
    }

    /// <summary>
    /// Replaces only name, description, condition and action parameters. Trigger, action, dates and
    /// priority are left alone. Blank description or parameters clear the stored value to null.
    /// </summary>
    public void UpdateContent(string name, string? description, string conditionExpressionText, string? actionParamsJson)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Name is required", nameof(name));
        if (string.IsNullOrWhiteSpace(conditionExpressionText)) throw new ArgumentException("ConditionExpressionText is required", nameof(conditionExpressionText));

        Name = name.Trim();
        Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        ConditionExpressionText = conditionExpressionText.Trim();
        ActionParamsJson = string.IsNullOrWhiteSpace(actionParamsJson) ? null : actionParamsJson;
        UpdatedAt = DateTime.UtcNow;
    }

    public void LinkPrimarySource(Guid sectionId)
    {
        // Only the empty Guid is rejected. Whether the section exists is not checked here.
        if (sectionId == Guid.Empty) throw new ArgumentException("Section id is required", nameof(sectionId));
        PrimarySourceSectionId = sectionId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        // Returns early when already active, so a repeated call does not touch UpdatedAt.
        // Deactivate mirrors this.
        if (IsActive) return;
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        if (!IsActive) return;
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateAppliesTo(string? json)
    {
        // Unlike UpdateCaseyMetadata, this lets a blank value clear the field to null.
        AppliesToJson = string.IsNullOrWhiteSpace(json) ? null : json;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateCaseyMetadata(string json)
    {
        // Blank input throws, so once metadata is set this method cannot clear it.
        if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("Metadata JSON is required", nameof(json));
        CaseyMetadataJson = json;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the trigger, action and end date that UpdateContent leaves alone, with the same checks as
    /// Create; a null effectiveTo leaves the rule open-ended. RuleNumber and EffectiveFrom stay.
    /// </summary>
    public void UpdateTriggerActionAndEnd(string triggerType, string actionType, DateOnly? effectiveTo)
    {
        if (string.IsNullOrWhiteSpace(triggerType)) throw new ArgumentException("TriggerType is required", nameof(triggerType));
        if (string.IsNullOrWhiteSpace(actionType)) throw new ArgumentException("ActionType is required", nameof(actionType));
        // The check uses the stored EffectiveFrom. When the rule has no start date, any end date
        // or null is accepted.
        if (EffectiveFrom.HasValue && effectiveTo.HasValue && effectiveTo.Value < EffectiveFrom.Value)
            throw new ArgumentException("EffectiveTo must be on or after EffectiveFrom", nameof(effectiveTo));

        TriggerType = triggerType.Trim();
        ActionType = actionType.Trim();
        EffectiveTo = effectiveTo;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdatePriority(int priority)
    {
        if (priority < 0) throw new ArgumentException("Priority must be non-negative", nameof(priority));
        Priority = priority;
        UpdatedAt = DateTime.UtcNow;
    }

    public void CloseEffectiveTo(DateOnly effectiveTo)
    {
        // This check runs before the early return, so a date before EffectiveFrom throws even when
        // it would otherwise be ignored.
        if (EffectiveFrom.HasValue && effectiveTo < EffectiveFrom.Value)
            throw new ArgumentException("EffectiveTo must be on or after EffectiveFrom", nameof(effectiveTo));
        // Only ever shortens the window. If the current end is day 20, closing to day 25 changes
        // nothing and closing to day 10 sets day 10. An open-ended rule always takes the date.
        if (EffectiveTo.HasValue && EffectiveTo.Value <= effectiveTo) return; // already closed at least as early
        EffectiveTo = effectiveTo;
        UpdatedAt = DateTime.UtcNow;
    }
}
