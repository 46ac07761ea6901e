using System.ComponentModel.DataAnnotations.Schema;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a logical document within the Railway Scanner system. The aggregate root is
/// tenant-aware and enforces invariants for organization ownership, storage metadata, and
/// processing state transitions.
/// </summary>
public class Document : BaseEntity, ITenantEntity
{
    /// <summary>
    /// The parameterless constructor fills the non-nullable strings so that instances created by
    /// the ORM never hold null before they are loaded.
    /// </summary>
    private Document()
    {
        FileName = string.Empty;
        ContentType = string.Empty;
        BlobKey = string.Empty;
        BlobUri = string.Empty;
    }

    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// Document intent or classification within the uploading workflow.
    /// </summary>
    public DocumentType Type { get; private set; }

    /// <summary>
    /// Lifecycle status describing processing state.
    /// </summary>
    public DocumentStatus Status { get; private set; }

    /// <summary>
    /// Document file size in bytes.
    /// </summary>
    public long FileSize { get; private set; }

    /// <summary>
    /// Public URI to the generated thumbnail. May be empty when thumbnails are not generated.
    /// </summary>
    public string? ThumbnailUri { get; private set; }

    /// <summary>
    /// Optional free-form author description or notes for the document.
    /// </summary>
    public string? Description { get; private set; }

    /// <summary>
    /// Identifier of the user who uploaded the document.
    /// </summary>
    public Guid UploadedById { get; private set; }
    public virtual ApplicationUser UploadedBy { get; private set; } = null!;

    /// <summary>
    /// Optional reference to a related entity.
    /// </summary>
    public Guid? LinkedEntityId { get; private set; }

    /// <summary>
    /// Type name of the related entity.
    /// </summary>
    public string? LinkedEntityType { get; private set; }

    /// <summary>
    /// Extensible metadata captured during ingestion or analysis.
    /// </summary>
    [NotMapped]
    public Dictionary<string, string> Metadata { get; private set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Original uploaded file name surfaced to clients.
    /// </summary>
    public string FileName { get; private set; }

    /// <summary>
    /// Content type reported by the upload source (e.g., application/pdf).
    /// </summary>
    public string ContentType { get; private set; }

    /// <summary>
    /// Storage key/path within the blob container.
    /// </summary>
    public string BlobKey { get; private set; }

    /// <summary>
    /// URI to the original file in blob storage.
    /// </summary>
    public string BlobUri { get; private set; }

    /// <summary>
    /// Maintenance documents attached to this document.
    /// </summary>
    public virtual ICollection<MaintenanceDocument> MaintenanceDocuments { get; private set; } = new List<MaintenanceDocument>();

    /// <summary>
    /// Timestamp of the most recent read access.
    /// </summary>
    public DateTime? LastAccessedAt { get; private set; }

    /// <summary>
    /// Factory method that encapsulates the required invariants when creating a new document.
    /// </summary>
    public static Document Create(
        Guid organizationId,
        Guid uploadedById,
        string fileName,
        string contentType,
        long fileSize,
        string blobKey,
        string blobUri,
        DocumentType type,
        string? description = null,
        Dictionary<string, string>? metadata = null,
        Guid? linkedEntityId = null,
        string? linkedEntityType = null)
    {
        // All required checks run before construction, so a failure never produces a partially
        // filled document.
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization identifier is required", nameof(organizationId));

        if (uploadedById == Guid.Empty)
            throw new ArgumentException("Uploader identifier is required", nameof(uploadedById));

        if (string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentException("File name is required", nameof(fileName));

        if (string.IsNullOrWhiteSpace(contentType))
            throw new ArgumentException("Content type is required", nameof(contentType));

        if (fileSize <= 0)
            throw new ArgumentException("File size must be a positive value", nameof(fileSize));

        if (string.IsNullOrWhiteSpace(blobKey))
            throw new ArgumentException("Blob storage key is required", nameof(blobKey));

        if (string.IsNullOrWhiteSpace(blobUri))
            throw new ArgumentException("Blob URI is required", nameof(blobUri));

        var document = new Document
        {
            OrganizationId = organizationId,
            UploadedById = uploadedById,
            FileName = fileName.Trim(),
            ContentType = contentType,
            FileSize = fileSize,
            BlobKey = blobKey.Trim(),
            BlobUri = blobUri.Trim(),
            Type = type,
            Status = DocumentStatus.Uploaded,
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            LinkedEntityId = linkedEntityId,
            LinkedEntityType = string.IsNullOrWhiteSpace(linkedEntityType) ? null : linkedEntityType?.Trim(),
            CreatedAt = DateTime.UtcNow
        };

        // Entries are copied into the case-insensitive dictionary, so keys that differ only in
        // case collapse into one, with the later value kept.
        if (metadata is { Count: > 0 })
        {
            foreach (var kvp in metadata)
            {
                document.Metadata[kvp.Key] = kvp.Value;
            }
        }

        return document;
    }

    /// <summary>
    /// Update lifecycle status.
    /// </summary>
    public void SetStatus(DocumentStatus status)
    {
        Status = status;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Add or replace a metadata entry on the document.
    /// </summary>
    public void SetMetadata(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Metadata key cannot be empty", nameof(key));

        Metadata[key] = value;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Remove a metadata entry when data is stale or invalid.
    /// </summary>
    public void RemoveMetadata(string key)
    {
        // UpdatedAt changes only when an entry was actually removed; a missing key does nothing.
        if (Metadata.Remove(key))
        {
            UpdatedAt = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Update the description and bump modification metadata.
    /// </summary>
    public void UpdateDescription(string? description)
    {
        Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Store the URI of the generated thumbnail (if any).
    /// </summary>
    public void SetThumbnailUri(string? thumbnailUri)
    {
        ThumbnailUri = string.IsNullOrWhiteSpace(thumbnailUri) ? null : thumbnailUri.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Mark the document as recently accessed.
    /// </summary>
    public void Touch()
    {
        LastAccessedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Link the document to a related entity.
    /// </summary>
    public void LinkToEntity(Guid entityId, string entityType)
    {
        if (entityId == Guid.Empty)
            throw new ArgumentException("Entity identifier is required", nameof(entityId));

        if (string.IsNullOrWhiteSpace(entityType))
            throw new ArgumentException("Entity type is required", nameof(entityType));

        LinkedEntityId = entityId;
        LinkedEntityType = entityType.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Remove the linked entity reference.
    /// </summary>
    public void UnlinkEntity()
    {
        LinkedEntityId = null;
        LinkedEntityType = null;
        UpdatedAt = DateTime.UtcNow;
    }
}
