using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Associates a tag with an entity (Equipment, Loco, etc.)
/// Supports both predefined values and custom values
/// </summary>
public class EntityTag : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Organization this tag assignment belongs to
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Type of entity (Equipment, Loco, etc.)
    /// </summary>
    public string EntityType { get; private set; } = string.Empty;

    /// <summary>
    /// ID of the entity being tagged
    /// </summary>
    public Guid EntityId { get; private set; }

    /// <summary>
    /// The tag definition
    /// </summary>
    public Guid TagDefinitionId { get; private set; }
    public virtual TagDefinition TagDefinition { get; private set; } = null!;

    /// <summary>
    /// If using a predefined value, reference it here
    /// </summary>
    public Guid? TagValueId { get; private set; }
    public virtual TagValue? TagValue { get; private set; }

    /// <summary>
    /// If not using a predefined value, store the custom value here
    /// </summary>
    public string? CustomValue { get; private set; }

    /// <summary>
    /// Parameterless constructor for materialisation only; the factories enforce the required
    /// fields.
    /// </summary>
    private EntityTag() { } // EF Constructor

    /// <summary>
    /// Creates an entity tag with a predefined value
    /// </summary>
    public static EntityTag CreateWithPredefinedValue(
        Guid organizationId,
        string entityType,
        Guid entityId,
        Guid tagDefinitionId,
        Guid tagValueId)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));

        if (string.IsNullOrWhiteSpace(entityType))
            throw new ArgumentException("Entity type is required", nameof(entityType));

        if (entityId == Guid.Empty)
            throw new ArgumentException("Entity ID is required", nameof(entityId));

        if (tagDefinitionId == Guid.Empty)
            throw new ArgumentException("Tag definition ID is required", nameof(tagDefinitionId));

        if (tagValueId == Guid.Empty)
            throw new ArgumentException("Tag value ID is required", nameof(tagValueId));

        return new EntityTag
        {
            OrganizationId = organizationId,
            EntityType = entityType,
            EntityId = entityId,
            TagDefinitionId = tagDefinitionId,
            TagValueId = tagValueId,
            CustomValue = null,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Creates an entity tag with a custom value
    /// </summary>
    public static EntityTag CreateWithCustomValue(
        Guid organizationId,
        string entityType,
        Guid entityId,
        Guid tagDefinitionId,
        string customValue)
    {
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID is required", nameof(organizationId));

        if (string.IsNullOrWhiteSpace(entityType))
            throw new ArgumentException("Entity type is required", nameof(entityType));

        if (entityId == Guid.Empty)
            throw new ArgumentException("Entity ID is required", nameof(entityId));

        if (tagDefinitionId == Guid.Empty)
            throw new ArgumentException("Tag definition ID is required", nameof(tagDefinitionId));

        if (string.IsNullOrWhiteSpace(customValue))
            throw new ArgumentException("Custom value is required when not using predefined value", nameof(customValue));

        return new EntityTag
        {
            OrganizationId = organizationId,
            EntityType = entityType,
            EntityId = entityId,
            TagDefinitionId = tagDefinitionId,
            TagValueId = null,
            CustomValue = customValue.Trim(),
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Updates the tag value (predefined or custom)
    /// </summary>
    public void UpdateValue(Guid? tagValueId, string? customValue)
    {
        // At least one of the two must be given; if both are given, both are stored, and the
        // predefined value wins when read.
        if (!tagValueId.HasValue && string.IsNullOrWhiteSpace(customValue))
            throw new ArgumentException("Either a predefined tag value or custom value is required");

        TagValueId = tagValueId;
        // Passing null here clears any earlier custom value, so switching to a predefined value
        // drops the old text.
        CustomValue = customValue?.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Gets the effective value (either predefined or custom)
    /// </summary>
    public string GetEffectiveValue()
    {
        // Reads the navigation property, so if TagValue is not loaded the custom value or an empty
        // string is returned even when TagValueId is set.
        return TagValue?.Value ?? CustomValue ?? string.Empty;
    }

    /// <summary>
    /// Gets the display value for UI
    /// </summary>
    public string GetDisplayValue()
    {
        // Same fallback order as GetEffectiveValue, but uses the display name of the predefined
        // value.
        return TagValue?.DisplayName ?? CustomValue ?? string.Empty;
    }
}
