using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Represents an automated response rule for inbox messages.
/// </summary>
public class DppAutoResponse : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// Name of the auto-response rule
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Type of trigger that activates this rule
    /// </summary>
    public DppAutoResponseTrigger TriggerType { get; private set; }

    /// <summary>
    /// Condition for the trigger (e.g., keywords, regex, blog slug)
    /// Stored as JSON for flexibility
    /// </summary>
    public string TriggerCondition { get; private set; } = string.Empty;

    /// <summary>
    /// Template to use for the response
    /// </summary>
    public Guid ResponseTemplateId { get; private set; }
    public virtual DppMessageTemplate ResponseTemplate { get; private set; } = null!;

    /// <summary>
    /// Platforms this rule applies to (bit flags)
    /// </summary>
    public int Platforms { get; private set; }

    /// <summary>
    /// Message types this rule applies to (bit flags, 0 = all)
    /// </summary>
    public int MessageTypes { get; private set; }

    /// <summary>
    /// Whether this rule is active
    /// </summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// Priority of this rule (higher = first)
    /// </summary>
    public int Priority { get; private set; }

    /// <summary>
    /// Number of times this rule has triggered
    /// </summary>
    public int TriggerCount { get; private set; }

    /// <summary>
    /// Last time this rule triggered
    /// </summary>
    public DateTime? LastTriggeredAt { get; private set; }

    /// <summary>
    /// Parameterless constructor for materialization; use Create so the name is checked.
    /// </summary>
    public DppAutoResponse() { }

    /// <summary>
    /// Creates a new auto-response rule.
    /// </summary>
    public static DppAutoResponse Create(
        Guid organizationId,
        string name,
        DppAutoResponseTrigger triggerType,
        string triggerCondition,
        Guid responseTemplateId,
        int platforms)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Rule name is required", nameof(name));

        // The trigger condition is stored as given, with no check; MessageTypes stays 0, which
        // means all message types.
        return new DppAutoResponse
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            TriggerType = triggerType,
            TriggerCondition = triggerCondition,
            ResponseTemplateId = responseTemplateId,
            Platforms = platforms,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Updates the auto-response rule.
    /// </summary>
    public void Update(
        string? name = null,
        DppAutoResponseTrigger? triggerType = null,
        string? triggerCondition = null,
        Guid? responseTemplateId = null)
    {
        if (!string.IsNullOrWhiteSpace(name))
            Name = name.Trim();

        if (triggerType.HasValue)
            TriggerType = triggerType.Value;

        // A blank condition keeps the current one, so Update cannot clear it.
        if (!string.IsNullOrWhiteSpace(triggerCondition))
            TriggerCondition = triggerCondition;

        if (responseTemplateId.HasValue)
            ResponseTemplateId = responseTemplateId.Value;

        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the platforms this rule applies to.
    /// </summary>
    public void SetPlatforms(int platforms)
    {
        Platforms = platforms;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the message types this rule applies to.
    /// </summary>
    public void SetMessageTypes(int messageTypes)
    {
        MessageTypes = messageTypes;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Sets the priority of this rule.
    /// </summary>
    public void SetPriority(int priority)
    {
        Priority = priority;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records a trigger.
    /// </summary>
    public void RecordTrigger()
    {
        TriggerCount++;
        LastTriggeredAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Deactivates this rule.
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Activates this rule.
    /// </summary>
    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Checks if this rule applies to a specific platform.
    /// </summary>
    public bool AppliesToPlatform(DppPlatform platform)
    {
        // Each platform's bit is 1 shifted left by its enum value, e.g. a platform valued 3 needs
        // bit 8. Unlike MessageTypes, 0 here matches no platform. The shift count uses only its
        // low 5 bits, so enum values of 32 or more wrap onto lower bits.
        return (Platforms & (1 << (int)platform)) != 0;
    }

    /// <summary>
    /// Checks if this rule applies to a specific message type.
    /// </summary>
    public bool AppliesToMessageType(DppInboxMessageType messageType)
    {
        // 0 means every message type; otherwise the type's bit must be set, with the same shifting
        // as platforms.
        return MessageTypes == 0 || (MessageTypes & (1 << (int)messageType)) != 0;
    }
}
