using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Museums;

/// <summary>
/// DTO for archive collection item (web management)
/// </summary>
public class ArchiveDto
{
    /// <summary>Archive item ID</summary>
    public Guid Id { get; set; }

    /// <summary>Organization that owns this item</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>Display name/title of the item</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Detailed description</summary>
    public string? Description { get; set; }

    /// <summary>Catalog/accession number</summary>
    public string? CatalogNumber { get; set; }

    // Classification

    /// <summary>Type of archive item</summary>
    public ArchiveType ArchiveType { get; set; }

    /// <summary>Display name of the archive type</summary>
    public string ArchiveTypeName { get; set; } = string.Empty;

    // Date Range (for when item was created/used)

    /// <summary>Start date of the archive item's era</summary>
    public DateTime? DateFrom { get; set; }

    /// <summary>End date of the archive item's era</summary>
    public DateTime? DateTo { get; set; }

    // Railroad Context

    /// <summary>Railroad company associated with this item</summary>
    public string? Railroad { get; set; }

    /// <summary>Original owner of the item</summary>
    public string? OriginalOwner { get; set; }

    // Provenance

    /// <summary>How the museum acquired this item</summary>
    public string? AcquisitionSource { get; set; }

    /// <summary>Date of acquisition</summary>
    public DateTime? AcquisitionDate { get; set; }

    /// <summary>Notes about item provenance/history</summary>
    public string? ProvenanceNotes { get; set; }

    // Donor Attribution

    /// <summary>User ID of the donor (if donated by a NorraTia user)</summary>
    public Guid? DonorUserId { get; set; }

    /// <summary>Display name of the donor</summary>
    public string? DonorName { get; set; }

    /// <summary>Whether donor attribution is required for display</summary>
    public bool RequiresDonorAttribution { get; set; }

    // Physical Details

    /// <summary>Physical material type (e.g., "Paper", "Metal", "Wood")</summary>
    public string? Material { get; set; }

    /// <summary>Physical dimensions</summary>
    public string? Dimensions { get; set; }

    /// <summary>Condition assessment</summary>
    public string? Condition { get; set; }

    /// <summary>Physical storage location within museum</summary>
    public string? StorageLocation { get; set; }

    // Digital Access

    /// <summary>Whether a digital version of this item exists</summary>
    public bool IsDigitized { get; set; }

    /// <summary>URL to digital asset</summary>
    public string? DigitalAssetUrl { get; set; }

    /// <summary>URL to thumbnail image</summary>
    public string? ThumbnailUrl { get; set; }

    /// <summary>Digital file format</summary>
    public string? DigitalFormat { get; set; }

    /// <summary>Size of digital file in megabytes</summary>
    public decimal? DigitalSizeMB { get; set; }

    // Display & Publishing

    /// <summary>Whether this item is visible on the public website</summary>
    public bool IsPubliclyVisible { get; set; }

    /// <summary>Display priority for sorting (lower = higher priority)</summary>
    public int? DisplayPriority { get; set; }

    // Stats

    /// <summary>Number of photos attached to this item</summary>
    public int PhotoCount { get; set; }

    /// <summary>Number of documents attached to this item</summary>
    public int DocumentCount { get; set; }

    // Audit

    /// <summary>Date this record was created</summary>
    public DateTime CreatedAt { get; set; }

    /// <summary>Date this record was last updated</summary>
    public DateTime UpdatedAt { get; set; }
}
