/*
 * Defines a named, colored label that an organization can attach to inbox conversations, with a
 * sort position and an active flag. Create requires a non-blank name, trims it, and stores the
 * color as passed. Update changes only the values supplied, and Deactivate switches the label off
 * without removing it.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Represents a label/tag for categorizing conversations.
/// </summary>
public class DppInboxLabel : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization? Organization { get; private set; }

    public string Name { get; private set; } = string.Empty;
    /// <summary>
    /// The gray default applies only to the parameterless constructor; Create overwrites it with
    /// its color argument.
    /// </summary>
    public string Color { get; private set; } = "#6B7280";
    public string? Description { get; private set; }

    public bool IsActive { get; private set; } = true;
    public int SortOrder { get; private set; }

    public virtual ICollection<DppInboxConversation> Conversations { get; private set; } = new List<DppInboxConversation>();

    public DppInboxLabel()
    {
    }

    public static DppInboxLabel Create(Guid organizationId, string name, string color, string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Label name is required", nameof(name));

        return new DppInboxLabel
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Color = color,
            Description = description,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Update(string? name = null, string? color = null, string? description = null)
    {
        // A blank name or color is ignored rather than clearing the field. Description is applied
        // whenever it is non-null, so an empty string clears it while null keeps the old text.
        if (!string.IsNullOrWhiteSpace(name))
            Name = name.Trim();
        if (!string.IsNullOrWhiteSpace(color))
            Color = color;
        if (description != null)
            Description = description;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSortOrder(int order)
    {
        SortOrder = order;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }
}
