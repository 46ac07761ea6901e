/*
 * Holds one model railroad manufacturer record, built through the static Create factory because
 * the parameterless constructor is private. Create starts the record active with a name, an
 * optional short name and an optional quality tier. Each Set method then overwrites its fields
 * outright, nulls included, with no checks on format or allowed values. Product lines and products
 * are exposed only as read-only views over private lists, and nothing in this class adds to those
 * lists.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Model;

/// <summary>
/// Model railroad manufacturer (e.g., Athearn, Kato, Broadway Limited, etc.)
/// </summary>
public class ModelManufacturer : BaseEntity
{
    /// <summary>
    /// Starts as an empty string so the non-nullable property is never null before Create assigns a
    /// name.
    /// </summary>
    public string Name { get; private set; } = string.Empty;
    public string? ShortName { get; private set; }
    public string? Country { get; private set; }
    public int? FoundedYear { get; private set; }
    public string? WebsiteUrl { get; private set; }
    public string? Description { get; private set; }
    public string? LogoUrl { get; private set; }
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// Overall quality tier for this manufacturer.
    /// Values: "budget", "standard", "premium", "high-end"
    /// Product lines and individual products may have their own tiers (e.g., Athearn has Blue Box, Roundhouse, etc.)
    /// </summary>
    public string? QualityTier { get; private set; }
    public Guid? SourceId { get; private set; }
    public string? DataStatus { get; private set; }
    public bool IsPelvaVanPartner { get; private set; }
    public string? Scale { get; private set; }

    /// <summary>
    /// This private list backs the read-only ProductLines view. AsReadOnly wraps the live list
    /// rather than copying it, so later changes to the list show through the view.
    /// </summary>
    private readonly List<ModelProductLine> _productLines = new();
    public IReadOnlyCollection<ModelProductLine> ProductLines => _productLines.AsReadOnly();

    private readonly List<ModelProduct> _products = new();
    public IReadOnlyCollection<ModelProduct> Products => _products.AsReadOnly();

    /// <summary>
    /// Being private, this constructor leaves Create as the only way for outside code to build an
    /// instance.
    /// </summary>
    private ModelManufacturer() { }

    public static ModelManufacturer Create(string name, string? shortName = null, string? qualityTier = null)
    {
        return new ModelManufacturer
        {
            Name = name,
            ShortName = shortName,
            QualityTier = qualityTier,
            IsActive = true
        };
    }

    /// <summary>
    /// All three fields are replaced together, so passing null for any one of them clears it.
    /// </summary>
    public void SetDetails(string? country, int? foundedYear, string? websiteUrl)
    {
        Country = country;
        FoundedYear = foundedYear;
        WebsiteUrl = websiteUrl;
    }

    public void SetDescription(string? description)
    {
        Description = description;
    }

    public void SetLogoUrl(string? logoUrl)
    {
        LogoUrl = logoUrl;
    }

    public void SetActive(bool isActive)
    {
        IsActive = isActive;
    }

    public void SetQualityTier(string? qualityTier)
    {
        QualityTier = qualityTier;
    }
}
