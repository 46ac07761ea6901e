namespace NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using System;

/// <summary>
/// Represents a generated document (PDF, Excel, HTML) that has been cached in blob storage.
/// </summary>
public class GeneratedDocument : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Organization this document belongs to
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Type of report (FullInspection, Snapshot, Audit, SingleDefect, etc.)
    /// </summary>
    public string ReportType { get; private set; } = string.Empty;

    /// <summary>
    /// Format of the document (PDF, Excel, HTML)
    /// </summary>
    public string Format { get; private set; } = string.Empty;

    /// <summary>
    /// Original filename for download
    /// </summary>
    public string FileName { get; private set; } = string.Empty;

    /// <summary>
    /// MIME content type
    /// </summary>
    public string ContentType { get; private set; } = string.Empty;

    /// <summary>
    /// Size of the generated file in bytes
    /// </summary>
    public long FileSizeBytes { get; private set; }

    /// <summary>
    /// Number of records in the report
    /// </summary>
    public int RecordCount { get; private set; }

    /// <summary>
    /// Full URL to the blob
    /// </summary>
    public string? BlobUrl { get; private set; }

    /// <summary>
    /// Blob container name
    /// </summary>
    public string? BlobContainer { get; private set; }

    /// <summary>
    /// Blob path within container
    /// </summary>
    public string? BlobPath { get; private set; }

    /// <summary>
    /// When this document expires and should be deleted (null = no expiration)
    /// </summary>
    public DateTime? ExpiresAt { get; private set; }

    /// <summary>
    /// User who generated this document
    /// </summary>
    public Guid GeneratedByUserId { get; private set; }

    /// <summary>
    /// Optional custom title for the report
    /// </summary>
    public string? CustomTitle { get; private set; }

    /// <summary>
    /// Filter description for reference
    /// </summary>
    public string? FilterDescription { get; private set; }

    /// <summary>
    /// Number of times this document has been downloaded
    /// </summary>
    public int DownloadCount { get; private set; }

    /// <summary>
    /// When the document was last downloaded
    /// </summary>
    public DateTime? LastDownloadedAt { get; private set; }

    // ========== VERIFICATION FIELDS (for public document verification) ==========

    /// <summary>
    /// Unique verification ID for auditors to verify document authenticity.
    /// Format: INS-YYYYMMDD-XXXXXXXX (e.g., INS-20260215-7FA3C1D9)
    /// </summary>
    public string? VerificationId { get; private set; }

    /// <summary>
    /// SHA-256 hash of the generated document content for tamper detection.
    /// </summary>
    public string? ContentHash { get; private set; }

    /// <summary>
    /// Number of times this document has been verified via the public API.
    /// </summary>
    public int VerificationCount { get; private set; }

    /// <summary>
    /// When the document was last verified publicly.
    /// </summary>
    public DateTime? LastVerifiedAt { get; private set; }

    /// <summary>
    /// Total value at time of report generation (for financial audit trail).
    /// </summary>
    public decimal? TotalValue { get; private set; }

    // EF Core constructor
    private GeneratedDocument() { }

    /// <summary>
    /// Factory method to create a new generated document record
    /// </summary>
    public static GeneratedDocument Create(
        Guid organizationId,
        Guid userId,
        string reportType,
        string format,
        string fileName,
        string contentType,
        long fileSizeBytes,
        int recordCount,
        string? customTitle = null,
        string? filterDescription = null,
        int? expirationDays = 30)
    {
        // One timestamp is shared by CreatedAt, UpdatedAt and the expiry base. With the default of
        // 30 days, a document created at 2:00 on day 1 expires at 2:00 on day 31; null means no
        // expiry.
        var now = DateTime.UtcNow;
        return new GeneratedDocument
        {
            OrganizationId = organizationId,
            GeneratedByUserId = userId,
            ReportType = reportType,
            Format = format,
            FileName = fileName,
            ContentType = contentType,
            FileSizeBytes = fileSizeBytes,
            RecordCount = recordCount,
            CustomTitle = customTitle,
            FilterDescription = filterDescription,
            ExpiresAt = expirationDays.HasValue ? now.AddDays(expirationDays.Value) : null,
            CreatedAt = now,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Associates the blob storage location with this document record
    /// </summary>
    public void SetBlobLocation(string container, string path, string url)
    {
        BlobContainer = container;
        BlobPath = path;
        BlobUrl = url;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records a download event
    /// </summary>
    public void RecordDownload()
    {
        DownloadCount++;
        LastDownloadedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Extends the expiration date
    /// </summary>
    public void ExtendExpiration(int additionalDays)
    {
        // For a document with no expiry, extending starts from now and so gives it one; otherwise
        // days add to the current expiry, even one already in the past. Negative days bring it
        // closer.
        var baseDate = ExpiresAt ?? DateTime.UtcNow;
        ExpiresAt = baseDate.AddDays(additionalDays);
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Marks the document as soft-deleted
    /// </summary>
    public void MarkDeleted()
    {
        // Soft delete sets DeletedAt only; any blob is left where it is.
        DeletedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns true if the document has expired
    /// </summary>
    public bool IsExpired => ExpiresAt.HasValue && ExpiresAt.Value < DateTime.UtcNow;

    // ========== VERIFICATION METHODS ==========

    /// <summary>
    /// Sets verification data for public document verification.
    /// </summary>
    public void SetVerificationData(string verificationId, string contentHash, decimal? totalValue = null)
    {
        // Replaces any earlier id and hash; a null totalValue clears the earlier total.
        VerificationId = verificationId;
        ContentHash = contentHash;
        TotalValue = totalValue;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Records a public verification event.
    /// </summary>
    public void RecordVerification()
    {
        VerificationCount++;
        LastVerifiedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns true if the document has a verification ID and is neither expired nor deleted.
    /// </summary>
    public bool IsValidForVerification =>
        !string.IsNullOrEmpty(VerificationId) && !IsExpired && !DeletedAt.HasValue;

    /// <summary>
    /// Generates a new verification ID in the format: INS-YYYYMMDD-XXXXXXXX
    /// </summary>
    public static string GenerateVerificationId()
    {
        // The date is UTC and the suffix is the first 8 hex digits of a new Guid, upper-cased,
        // e.g. INS-20260215-7FA3C1D9. Uniqueness is not checked here.
        var datePart = DateTime.UtcNow.ToString("yyyyMMdd");
        var randomPart = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        return $"INS-{datePart}-{randomPart}";
    }
}
