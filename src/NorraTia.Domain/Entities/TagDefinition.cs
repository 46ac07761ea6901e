using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Defines available tags that can be applied to railroad entities
/// Matches JMRI, Train Controller, And iTrain's tag systems for compatibility
/// </summary>
public class TagDefinition : BaseEntity
{
    /// <summary>
    /// Unique tag key (e.g., "power", "controldevice", "ofengine")
    /// Lowercase for consistency
    /// </summary>
    public string TagKey { get; private set; } = string.Empty;

    /// <summary>
    /// Display name for the tag (e.g., "Power Source", "Control Device")
    /// </summary>
    public string DisplayName { get; private set; } = string.Empty;

    /// <summary>
    /// Description of what this tag represents
    /// </summary>
    public string? Description { get; private set; }

    /// <summary>
    /// Value type: "String", "Boolean", or "Select"
    /// - String: Free text value (e.g., "L13", "12345")
    /// - Boolean: True/false (e.g., "OFengine")
    /// - Select: Predefined list (e.g., "Forward", "Reverse" for Switch.Mode)
    /// </summary>
    public string ValueType { get; private set; } = "String";

    /// <summary>
    /// Whether custom values are allowed, or only predefined ones
    /// </summary>
    public bool AllowCustomValues { get; private set; } = true;

    /// <summary>
    /// Whether this tag can have multiple values on one entity
    /// </summary>
    public bool AllowMultiple { get; private set; } = false;

    /// <summary>
    /// Tag category for UI grouping
    /// </summary>
    public string? Category { get; private set; }

    /// <summary>
    /// Sort order for UI display
    /// </summary>
    public int SortOrder { get; private set; } = 0;

    /// <summary>
    /// Whether this is a standard tag from JMRI/TC/iTrain specs
    /// vs a custom user-defined tag
    /// </summary>
    public bool IsSystemDefined { get; private set; } = false;

    /// <summary>
    /// Whether this tag definition is active (for showing in UI)
    /// </summary>
    public bool IsActive { get; private set; } = true;

    // Navigation properties
    public virtual ICollection<TagValue> TagValues { get; private set; } = new List<TagValue>();
    /// <summary>
    /// Navigation collections are initialised empty, so a new definition never exposes null
    /// collections before it is persisted.
    /// </summary>
    public virtual ICollection<EntityTag> EntityTags { get; private set; } = new List<EntityTag>();

    // Private constructor for EF Core
    private TagDefinition() { }

    /// <summary>
    /// The tag key is normalised to trimmed lowercase, so "Power " and "power" produce the same
    /// key. ValueType is stored as passed, without checking it against the documented set of types.
    /// </summary>
    public static TagDefinition Create(
        string tagKey,
        string displayName,
        string? description = null,
        string valueType = "String",
        bool allowCustomValues = true,
        bool allowMultiple = false,
        string? category = null,
        int sortOrder = 0,
        bool isSystemDefined = false)
    {
        // Description and category are only trimmed, so whitespace-only input is stored as an
        // empty string rather than null.
        if (string.IsNullOrWhiteSpace(tagKey))
            throw new ArgumentException("Tag key is required", nameof(tagKey));

        if (string.IsNullOrWhiteSpace(displayName))
            throw new ArgumentException("Display name is required", nameof(displayName));

        return new TagDefinition
        {
            TagKey = tagKey.ToLowerInvariant().Trim(),
            DisplayName = displayName.Trim(),
            Description = description?.Trim(),
            ValueType = valueType,
            AllowCustomValues = allowCustomValues,
            AllowMultiple = allowMultiple,
            Category = category?.Trim(),
            SortOrder = sortOrder,
            IsSystemDefined = isSystemDefined,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// TagKey, ValueType and IsSystemDefined cannot be changed after creation. displayName is not
    /// validated here, so a null throws on Trim and a blank name is stored as passed.
    /// </summary>
    public void Update(
        string displayName,
        string? description,
        string? category,
        int sortOrder)
    {
        DisplayName = displayName.Trim();
        Description = description?.Trim();
        Category = category?.Trim();
        SortOrder = sortOrder;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetActive(bool isActive)
    {
        IsActive = isActive;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Changing these flags does not touch existing TagValue or EntityTag rows, so values already
    /// stored may no longer match the new settings.
    /// </summary>
    public void ConfigureValues(bool allowCustomValues, bool allowMultiple)
    {
        AllowCustomValues = allowCustomValues;
        AllowMultiple = allowMultiple;
        UpdatedAt = DateTime.UtcNow;
    }
}
