/*
 * Stores named, colored groupings that an organization's social posts are linked to through Posts,
 * with a sort position and an active flag. Create rejects blank names and trims the name. Update
 * changes only the fields given with usable values.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Content pillar for evergreen content organization
/// </summary>
public class DppContentPillar : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    /// <summary>
    /// This default applies only to objects built with the parameterless constructor. Create always
    /// stores its color argument as given.
    /// </summary>
    public string Color { get; private set; } = "#3B82F6"; // Default blue
    /// <summary>
    /// Starts at 0 and is not validated, so several pillars can share the same position.
    /// </summary>
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; } = true;

    public virtual ICollection<DppSocialPost> Posts { get; private set; } = new List<DppSocialPost>();

    public DppContentPillar() { }

    public static DppContentPillar Create(
        Guid organizationId,
        string name,
        string color,
        string? description = null)
    {
        // A whitespace-only name throws. Unlike Update, Create stores the color without any check.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Pillar name is required", nameof(name));

        return new DppContentPillar
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Color = color,
            Description = description,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Updates the content pillar name, color, or description
    /// </summary>
    public void Update(string? name = null, string? color = null, string? description = null)
    {
        if (!string.IsNullOrWhiteSpace(name)) Name = name.Trim();
        // A blank color is ignored, so a pillar always keeps its previous color rather than being
        // set to an empty one.
        if (!string.IsNullOrWhiteSpace(color)) Color = color;
        // An empty description is stored, which clears it. Null leaves the current description
        // unchanged.
        if (description != null) Description = description;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetSortOrder(int order)
    {
        SortOrder = order;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        // Only the flag changes. Posts already linked to this pillar stay linked.
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }
}
