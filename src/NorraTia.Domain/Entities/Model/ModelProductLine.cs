/*
 * Holds one product line that belongs to a manufacturer through ManufacturerId. The line carries
 * its own quality tier, kept separately from the manufacturer's tier. Create starts the line
 * active, and the Set methods overwrite single fields with no validation.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Model;

/// <summary>
/// Product line within a manufacturer (e.g., Athearn "Blue Box" ready-to-roll)
/// </summary>
public class ModelProductLine : BaseEntity
{
    public Guid ManufacturerId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    /// <summary>
    /// Quality tier for this product line. Values: "budget", "standard", "premium", "high-end"
    /// </summary>
    public string? QualityTier { get; private set; }
    public bool IsActive { get; private set; } = true;

    // Navigation Properties
    public ModelManufacturer Manufacturer { get; private set; } = null!;

    /// <summary>
    /// This private list backs the read-only Products view, and nothing in this class adds to it.
    /// </summary>
    private readonly List<ModelProduct> _products = new();
    public IReadOnlyCollection<ModelProduct> Products => _products.AsReadOnly();

    private ModelProductLine() { }

    /// <summary>
    /// Create does not check that the manufacturer id refers to an existing record, or that
    /// qualityTier is one of the listed values.
    /// </summary>
    public static ModelProductLine Create(Guid manufacturerId, string name, string? qualityTier = null)
    {
        return new ModelProductLine
        {
            ManufacturerId = manufacturerId,
            Name = name,
            QualityTier = qualityTier,
            IsActive = true
        };
    }

    public void SetDescription(string? description)
    {
        Description = description;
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
