using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Global master product catalog for shared MasterProduct data across all organizations.
/// Only stores product data, not ownership or inventory quantities.
/// Enables collaborative data sharing while maintaining tenant isolation for ownership.
/// </summary>
public class MasterProductCatalog : BaseEntity
{
    // Core Product Information
    public string ManufacturerName { get; set; } = null!;
    /// <summary>
    /// CatalogNumber and UpcBarcode are both optional, so a product can be recorded with neither
    /// identifier.
    /// </summary>
    public string? CatalogNumber { get; set; }
    public string? UpcBarcode { get; set; }
    public string Scale { get; set; } = null!;
    public string ProductName { get; set; } = string.Empty;
    
    // Equipment Details
    public string? RoadName { get; set; }
    public string? RoadNumber { get; set; }
    public string SourceSystem { get; set; } = string.Empty;
    public decimal? CurrentPrice { get; set; }
    public string? ImageUrl { get; set; }
    public string? SourceUrl { get; set; }
    
    // Deduplication and Quality
    public decimal ConfidenceScore { get; set; } = 0.0m;
    public decimal CompletenessScore { get; set; } = 0.0m;
    public string? Fingerprint { get; set; }
    
    // Observation Metadata
    public DateTime FirstSeenAt { get; set; }
    public DateTime LastSeenAt { get; set; }
    public DateTime LastUpdatedAt { get; set; }
    public string? LastUpdatedFrom { get; set; }
    /// <summary>
    /// ObservationCount starts at zero and nothing on this type changes it.
    /// </summary>
    public int ObservationCount { get; set; }
    
    // Product Classification
    public string? ProductCategory { get; set; }
    public string? Era { get; set; }
    
    // Flexible Metadata
    public string? Metadata { get; set; } // JSON field for additional attributes
}
