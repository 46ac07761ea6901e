/*
 * Tags are scoped to an organization, and their names are normalized by trimming and lowercasing
 * in both Create and Update, so "Promo " and "promo" yield the same stored name.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Represents a tag for categorizing DPP assets
/// </summary>
public class DppAssetTag : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// Tag name
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Optional tag color (hex)
    /// </summary>
    public string? Color { get; private set; }

    /// <summary>
    /// Assets with this tag
    /// </summary>
    public virtual ICollection<DppAsset> Assets { get; private set; } = new List<DppAsset>();

    public DppAssetTag() { }

    /// <summary>
    /// Throws if the name is null or whitespace; for example, " Summer Sale " is stored as "summer
    /// sale".
    /// </summary>
    public static DppAssetTag Create(Guid organizationId, string name, string? color = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Tag name is required", nameof(name));

        return new DppAssetTag
        {
            OrganizationId = organizationId,
            Name = name.Trim().ToLowerInvariant(),
            Color = color,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Update(string? name = null, string? color = null)
    {
        // Unlike Create, a null or blank name is ignored here rather than rejected, and the
        // current name is kept.
        if (!string.IsNullOrWhiteSpace(name))
            Name = name.Trim().ToLowerInvariant();
        // Null leaves the color as it is; any other value, including an empty string, replaces it,
        // so this call cannot reset the color to null.
        if (color != null)
            Color = color;
        UpdatedAt = DateTime.UtcNow;
    }
}
