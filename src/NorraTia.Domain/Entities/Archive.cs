/*
 * Models a catalogued collection item that belongs to an organization and is built through Create,
 * then changed through grouped update methods that each overwrite their whole group of fields and
 * stamp UpdatedAt. Create and Digitize pass domain events to AddDomainEvent, and each event
 * carries a reference to the archive itself; the other updates raise none. Validation covers only
 * the required name and URL, the order of the date range and an acquisition date that is not in
 * the future. Every other value is stored as passed, without trimming.
 */
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Historical archive/collection item (1831-2025+).
/// Represents museum collections, donor artifacts, historical documents, etc.
/// </summary>
public class Archive : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Unlike the other scalar properties this has a public setter, so code outside the entity can
    /// assign the tenant after construction.
    /// </summary>
    public Guid OrganizationId { get; set; }

    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public string? CatalogNumber { get; private set; }
    public ArchiveType ArchiveType { get; private set; }
    
    // Era & Timeline
    public DateTime? DateFrom { get; private set; }
    /// <summary>
    /// UpdateDateRange keeps DateTo no earlier than DateFrom when both are set; either end may be
    /// null on its own.
    /// </summary>
    public DateTime? DateTo { get; private set; }
    public string? Railroad { get; private set; }
    public string? OriginalOwner { get; private set; }
    
    // Provenance
    public string? AcquisitionSource { get; private set; }
    public DateTime? AcquisitionDate { get; private set; }
    public string? ProvenanceNotes { get; private set; }
    
    // Donor Attribution (CRITICAL for museums)
    public Guid? DonorUserId { get; private set; }
    public string? DonorName { get; private set; }
    /// <summary>
    /// Set only through SetDonor, whose default of false clears this flag whenever a caller omits
    /// it.
    /// </summary>
    public bool RequiresDonorAttribution { get; private set; }
    
    // Physical Description
    public string? Material { get; private set; }
    public string? Dimensions { get; private set; }
    public string? Condition { get; private set; }
    public string? StorageLocation { get; private set; }
    
    // Digital Asset
    public bool IsDigitized { get; private set; }
    /// <summary>
    /// Digitize fills this and sets IsDigitized, and RemoveDigitalAsset clears both, so a non-null
    /// URL goes together with IsDigitized being true.
    /// </summary>
    public string? DigitalAssetUrl { get; private set; }
    public string? ThumbnailUrl { get; private set; }
    public string? DigitalFormat { get; private set; }
    public decimal? DigitalSizeMB { get; private set; }
    
    // Public Engagement
    public bool IsPubliclyVisible { get; private set; }
    public int? DisplayPriority { get; private set; }

    // Navigation properties
    public virtual Organization? Organization { get; set; }
    public virtual ICollection<Photo> Photos { get; private set; } = new List<Photo>();

    [JsonConstructor]
    private Archive() { } // EF Core

    public static Archive Create(
        Guid organizationId,
        string name,
        ArchiveType archiveType,
        string? catalogNumber = null,
        string? description = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Archive name is required", nameof(name));

        // Visibility, digitization and donor attribution start false, and only CreatedAt is
        // stamped here, while the update methods stamp UpdatedAt.
        var archive = new Archive
        {
            OrganizationId = organizationId,
            Name = name,
            ArchiveType = archiveType,
            CatalogNumber = catalogNumber,
            Description = description,
            IsPubliclyVisible = false,
            IsDigitized = false,
            RequiresDonorAttribution = false,
            CreatedAt = DateTime.UtcNow
        };

        // The event is queued after the object is fully built, so a handler reading Archive sees
        // the initial values.
        archive.AddDomainEvent(new ArchiveCreatedEvent(archive));
        return archive;
    }

    public void UpdateDetails(
        string name,
        ArchiveType archiveType,
        string? catalogNumber,
        string? description)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Archive name is required", nameof(name));

        Name = name;
        ArchiveType = archiveType;
        CatalogNumber = catalogNumber;
        Description = description;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateDateRange(DateTime? dateFrom, DateTime? dateTo)
    {
        // The order is checked only when both ends are set, and equal dates pass; a start with no
        // end, or an end with no start, is accepted.
        if (dateTo.HasValue && dateFrom.HasValue && dateTo.Value < dateFrom.Value)
            throw new ArgumentException("End date cannot be before start date");

        DateFrom = dateFrom;
        DateTo = dateTo;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateHistoricalContext(string? railroad, string? originalOwner)
    {
        Railroad = railroad;
        OriginalOwner = originalOwner;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateProvenance(
        string? acquisitionSource,
        DateTime? acquisitionDate,
        string? provenanceNotes)
    {
        // Compared against the current UTC instant, so any later value throws and a null date
        // skips the check.
        if (acquisitionDate.HasValue && acquisitionDate.Value > DateTime.UtcNow)
            throw new ArgumentException("Acquisition date cannot be in the future");

        AcquisitionSource = acquisitionSource;
        AcquisitionDate = acquisitionDate;
        ProvenanceNotes = provenanceNotes;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetDonor(Guid? donorUserId, string? donorName, bool requiresAttribution = false)
    {
        // All three donor values are replaced together, so passing nulls removes an existing
        // donor.
        DonorUserId = donorUserId;
        DonorName = donorName;
        RequiresDonorAttribution = requiresAttribution;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdatePhysicalDescription(
        string? material,
        string? dimensions,
        string? condition,
        string? storageLocation)
    {
        Material = material;
        Dimensions = dimensions;
        Condition = condition;
        StorageLocation = storageLocation;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Digitize(
        string digitalAssetUrl,
        string? thumbnailUrl = null,
        string? digitalFormat = null,
        decimal? digitalSizeMB = null)
    {
        if (string.IsNullOrWhiteSpace(digitalAssetUrl))
            throw new ArgumentException("Digital asset URL is required", nameof(digitalAssetUrl));

        IsDigitized = true;
        DigitalAssetUrl = digitalAssetUrl;
        ThumbnailUrl = thumbnailUrl;
        DigitalFormat = digitalFormat;
        DigitalSizeMB = digitalSizeMB;
        UpdatedAt = DateTime.UtcNow;

        // Raised on every call, including when an already digitized archive is digitized again
        // with a new URL.
        AddDomainEvent(new ArchiveDigitizedEvent(this));
    }

    public void RemoveDigitalAsset()
    {
        // Clears every digital field and, unlike Digitize, raises no event.
        IsDigitized = false;
        DigitalAssetUrl = null;
        ThumbnailUrl = null;
        DigitalFormat = null;
        DigitalSizeMB = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetPublicVisibility(bool isVisible, int? displayPriority = null)
    {
        IsPubliclyVisible = isVisible;
        // DisplayPriority is overwritten even when omitted, so a call that passes only isVisible
        // resets the priority to null.
        DisplayPriority = displayPriority;
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// Holds the live archive reference rather than a copy of its values, and sets OccurredAt when the
/// event object is built.
/// </summary>
public class ArchiveCreatedEvent : IDomainEvent
{
    public Archive Archive { get; }
    public DateTime OccurredAt { get; }

    public ArchiveCreatedEvent(Archive archive)
    {
        Archive = archive;
        OccurredAt = DateTime.UtcNow;
    }
}

public class ArchiveDigitizedEvent : IDomainEvent
{
    public Archive Archive { get; }
    public DateTime OccurredAt { get; }

    public ArchiveDigitizedEvent(Archive archive)
    {
        Archive = archive;
        OccurredAt = DateTime.UtcNow;
    }
}
