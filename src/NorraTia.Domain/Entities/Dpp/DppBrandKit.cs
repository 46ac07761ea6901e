/*
 * Groups an organization's brand identity: a name, a primary flag, up to three logo asset
 * references, the color and typography collections, and voice guidelines held as a string. It
 * implements ITenantEntity through OrganizationId, which, unlike the other properties, has a
 * public setter. Colors and Typography link back through each child's BrandKitId. This class has
 * no methods that add to them.
 */
using System.ComponentModel.DataAnnotations;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

public class DppBrandKit : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public string Name { get; private set; } = string.Empty;
    public bool IsPrimary { get; private set; }
    public string? Description { get; private set; }

    public Guid? PrimaryLogoId { get; private set; }
    public virtual DppAsset? PrimaryLogo { get; private set; }
    public Guid? SecondaryLogoId { get; private set; }
    public virtual DppAsset? SecondaryLogo { get; private set; }
    public Guid? IconId { get; private set; }
    public virtual DppAsset? Icon { get; private set; }

    public virtual ICollection<DppBrandColor> Colors { get; private set; } = new List<DppBrandColor>();
    public virtual ICollection<DppBrandTypography> Typography { get; private set; } = new List<DppBrandTypography>();

    public string? VoiceGuidelines { get; private set; }

    public DppBrandKit() { }

    public static DppBrandKit Create(
        Guid organizationId,
        string name,
        bool isPrimary = false,
        string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Brand kit name is required", nameof(name));

        return new DppBrandKit
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            IsPrimary = isPrimary,
            Description = description,
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Update(string? name = null, string? description = null)
    {
        // Blank names are ignored. An empty description is stored, while null leaves the current
        // one unchanged.
        if (!string.IsNullOrWhiteSpace(name)) Name = name.Trim();
        if (description != null) Description = description;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Changes only this kit's flag; other kits of the organization are not updated here.
    /// </summary>
    public void SetPrimary(bool isPrimary)
    {
        IsPrimary = isPrimary;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Only non-null arguments are applied, so this method can set or replace a logo but never
    /// clear one back to null.
    /// </summary>
    public void SetLogos(Guid? primaryLogoId = null, Guid? secondaryLogoId = null, Guid? iconId = null)
    {
        if (primaryLogoId.HasValue) PrimaryLogoId = primaryLogoId;
        if (secondaryLogoId.HasValue) SecondaryLogoId = secondaryLogoId;
        if (iconId.HasValue) IconId = iconId;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetVoiceGuidelines(string guidelinesJson)
    {
        // The value is stored as given, replacing any earlier guidelines.
        VoiceGuidelines = guidelinesJson;
        UpdatedAt = DateTime.UtcNow;
    }
}
