using NorraTia.Domain.Enums.Content;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Content;

/// <summary>
/// Represents a JSON content bundle (file) uploaded by an admin.
/// Each bundle can contain multiple <see cref="ContentItem"/> entries (handbooks, training modules, etc.).
/// Tenant isolation: bundles with OrganizationId == null are system-wide (the global feed);
/// bundles with a value are private to that organization.
/// </summary>
public sealed class ContentBundle : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Null means a system-wide bundle; this is the value actually stored.
    /// </summary>
    public Guid? OrganizationIdOrNull { get; private set; }
    /// <summary>
    /// Bridge for ITenantEntity: Guid.Empty stands for the system-wide null, both when reading and
    /// when writing.
    /// </summary>
    public Guid OrganizationId
    {
        get => OrganizationIdOrNull ?? Guid.Empty;
        set => OrganizationIdOrNull = value == Guid.Empty ? null : value;
    }

    /// <summary>
    /// Original file name uploaded by the admin (e.g., "handbooks-2026-06.json").
    /// </summary>
    public string FileName { get; private set; } = string.Empty;

    /// <summary>
    /// Publisher name of the bundle.
    /// </summary>
    public string Publisher { get; private set; } = string.Empty;

    /// <summary>
    /// Current state of this bundle in its lifecycle.
    /// </summary>
    public ContentBundleStatus Status { get; private set; }

    /// <summary>
    /// Path in blob storage where the uploaded file is stored (set after upload).
    /// </summary>
    public string? BlobPath { get; private set; }

    /// <summary>
    /// Hash of the file content for deduplication detection.
    /// </summary>
    public string? ContentHash { get; private set; }

    /// <summary>
    /// Content items contained in this bundle.
    /// </summary>
    public ICollection<ContentItem> Items { get; private set; } = [];

    /// <summary>
    /// EF Core requires a parameterless constructor.
    /// </summary>
    private ContentBundle() { }

    /// <summary>
    /// Factory method: creates a new content bundle entity in <see cref="ContentBundleStatus.NotImported"/>.
    /// </summary>
    public static ContentBundle Create(
        Guid? organizationId,
        string fileName,
        string publisher,
        string? blobPath = null,
        string? contentHash = null)
    {
        // Both required strings are trimmed before storage; optional blank values are stored as
        // null.
        if (string.IsNullOrWhiteSpace(fileName))
            throw new ArgumentException("File name is required", nameof(fileName));

        if (string.IsNullOrWhiteSpace(publisher))
            throw new ArgumentException("Publisher is required", nameof(publisher));

        return new ContentBundle
        {
            OrganizationIdOrNull = organizationId == Guid.Empty ? null : organizationId,
            FileName = fileName.Trim(),
            Publisher = publisher.Trim(),
            BlobPath = string.IsNullOrWhiteSpace(blobPath) ? null : blobPath.Trim(),
            ContentHash = string.IsNullOrWhiteSpace(contentHash) ? null : contentHash.Trim(),
            Status = ContentBundleStatus.NotImported
        };
    }

    /// <summary>
    /// Transitions the bundle to <see cref="ContentBundleStatus.PendingReview"/>.
    /// Used after the bundle has been previewed but the admin has not yet confirmed the import.
    /// </summary>
    public void MarkPendingReview()
    {
        // Any state except Imported and Outdated may enter review, including PendingReview itself,
        // which just refreshes UpdatedAt.
        if (Status is ContentBundleStatus.Imported or ContentBundleStatus.Outdated)
        {
            throw new InvalidOperationException(
                $"Cannot move bundle from '{Status}' back to PendingReview.");
        }

        Status = ContentBundleStatus.PendingReview;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks the bundle as fully imported.
    /// </summary>
    public void MarkImported()
    {
        // Import is allowed only from PendingReview, so a NotImported bundle must be reviewed
        // first.
        if (Status != ContentBundleStatus.PendingReview)
        {
            throw new InvalidOperationException(
                $"Cannot import a bundle in status '{Status}'.");
        }

        Status = ContentBundleStatus.Imported;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks an imported bundle as outdated.
    /// </summary>
    public void MarkOutdated()
    {
        // Silently does nothing for bundles not yet imported, so callers can apply it to any
        // bundle.
        if (Status != ContentBundleStatus.Imported)
        {
            return;
        }

        Status = ContentBundleStatus.Outdated;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records the blob storage path after a successful upload.
    /// </summary>
    public void RecordBlobPath(string blobPath)
    {
        if (string.IsNullOrWhiteSpace(blobPath))
            throw new ArgumentException("Blob path is required", nameof(blobPath));

        BlobPath = blobPath.Trim();
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records the content hash for deduplication detection.
    /// </summary>
    public void RecordContentHash(string hash)
    {
        if (string.IsNullOrWhiteSpace(hash))
            throw new ArgumentException("Hash is required", nameof(hash));

        ContentHash = hash.Trim();
        UpdatedAt = DateTime.UtcNow;
    }
}
