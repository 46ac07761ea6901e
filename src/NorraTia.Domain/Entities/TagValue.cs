using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Defines allowed values for tags (when using "Select" value type)
/// Also provides display names and descriptions for value options
/// </summary>
public class TagValue : BaseEntity
{
    /// <summary>
    /// Parent tag definition ID
    /// </summary>
    public Guid TagDefinitionId { get; private set; }

    /// <summary>
    /// Navigation: The tag this value belongs to
    /// </summary>
    public virtual TagDefinition TagDefinition { get; private set; } = null!;

    /// <summary>
    /// The actual value (e.g., "forward", "reverse", "diesel", "electric")
    /// Lowercase for consistency
    /// </summary>
    public string Value { get; private set; } = string.Empty;

    /// <summary>
    /// Display name for the value (e.g., "Forward", "Reverse")
    /// </summary>
    public string DisplayName { get; private set; } = string.Empty;

    /// <summary>
    /// Description of what this value means
    /// </summary>
    public string? Description { get; private set; }

    /// <summary>
    /// Whether this value is active/available for use
    /// </summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// JMRI equivalent code or form (for compatibility reference)
    /// </summary>
    public string? JmriEquivalent { get; private set; }

    /// <summary>
    /// Train Controller equivalent (for compatibility reference)
    /// </summary>
    public string? TrainControllerEquivalent { get; private set; }

    /// <summary>
    /// iTrain equivalent (for compatibility reference)
    /// </summary>
    public string? ITrainEquivalent { get; private set; }

    /// <summary>
    /// Sort order for dropdown display
    /// </summary>
    public int SortOrder { get; private set; } = 0;

    /// <summary>
    /// Whether this is the default value for the tag
    /// </summary>
    public bool IsDefault { get; private set; } = false;

    // Navigation properties
    public virtual ICollection<EntityTag> EntityTags { get; private set; } = new List<EntityTag>();

    // Private constructor for EF Core
    private TagValue() { }

    /// <summary>
    /// The value is lowercased and trimmed, so "Forward" becomes "forward". Equivalents and
    /// description are only trimmed, keeping their case.
    /// </summary>
    public static TagValue Create(
        Guid tagDefinitionId,
        string value,
        string displayName,
        string? description = null,
        string? jmriEquivalent = null,
        string? trainControllerEquivalent = null,
        string? iTrainEquivalent = null,
        int sortOrder = 0,
        bool isDefault = false)
    {
        // Only an empty id is rejected; nothing here checks that the parent definition exists or
        // uses the Select value type.
        if (tagDefinitionId == Guid.Empty)
            throw new ArgumentException("Tag definition ID is required", nameof(tagDefinitionId));

        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Value is required", nameof(value));

        if (string.IsNullOrWhiteSpace(displayName))
            throw new ArgumentException("Display name is required", nameof(displayName));

        return new TagValue
        {
            TagDefinitionId = tagDefinitionId,
            Value = value.ToLowerInvariant().Trim(),
            DisplayName = displayName.Trim(),
            Description = description?.Trim(),
            JmriEquivalent = jmriEquivalent?.Trim(),
            TrainControllerEquivalent = trainControllerEquivalent?.Trim(),
            ITrainEquivalent = iTrainEquivalent?.Trim(),
            SortOrder = sortOrder,
            IsDefault = isDefault,
            IsActive = true,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Value and TagDefinitionId are fixed after creation. displayName is not checked, so a null
    /// throws on Trim.
    /// </summary>
    public void Update(string displayName, string? description, int sortOrder)
    {
        DisplayName = displayName.Trim();
        Description = description?.Trim();
        SortOrder = sortOrder;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetEquivalents(string? jmriEquivalent, string? trainControllerEquivalent, string? iTrainEquivalent)
    {
        JmriEquivalent = jmriEquivalent?.Trim();
        TrainControllerEquivalent = trainControllerEquivalent?.Trim();
        ITrainEquivalent = iTrainEquivalent?.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Setting one value as default does not clear IsDefault on the tag's other values, so several
    /// values can be flagged at once unless the caller clears them.
    /// </summary>
    public void SetDefault(bool isDefault)
    {
        IsDefault = isDefault;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetActive(bool isActive)
    {
        IsActive = isActive;
        UpdatedAt = DateTime.UtcNow;
    }
}
