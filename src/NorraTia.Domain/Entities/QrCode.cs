using NorraTia.SharedKernel;
using System;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Represents a QR code linked to rolling stock
/// </summary>
public class QrCode : BaseEntity, ITenantEntity
{
    /// <summary>
    /// Rolling stock this QR code belongs to
    /// </summary>
    public Guid RollingStockId { get; private set; }
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Unique QR code value
    /// </summary>
    public string QrCodeValue { get; private set; } = string.Empty;

    /// <summary>
    /// URL to generated QR code image
    /// </summary>
    public string? QrCodeImageUrl { get; private set; }

    /// <summary>
    /// Whether this QR code is active and usable
    /// </summary>
    public bool IsActive { get; private set; }

    /// <summary>
    /// When the QR code was generated
    /// </summary>
    public DateTime GeneratedAt { get; private set; }

    /// <summary>
    /// Last time this QR code was scanned
    /// </summary>
    public DateTime? LastScannedAt { get; private set; }

    /// <summary>
    /// Number of times this QR code has been scanned
    /// </summary>
    public int ScanCount { get; private set; }

    // Navigation properties
    public virtual RollingStock RollingStock { get; private set; } = null!;
    public virtual Organization Organization { get; private set; } = null!;

    private QrCode() { } // For EF Core

    public QrCode(
        Guid rollingStockId,
        Guid organizationId,
        string qrCodeValue)
    {
        // All three checks run before any field is set, so a failed construction never yields a
        // half-filled entity.
        if (rollingStockId == Guid.Empty)
            throw new ArgumentException("RollingStock ID cannot be empty", nameof(rollingStockId));
        if (organizationId == Guid.Empty)
            throw new ArgumentException("Organization ID cannot be empty", nameof(organizationId));
        if (string.IsNullOrWhiteSpace(qrCodeValue))
            throw new ArgumentException("QR code value cannot be empty", nameof(qrCodeValue));

        // Ids are assigned here rather than left to the database, so the entity has its key before
        // it is saved.
        Id = SequentialGuid.NewGuid();
        RollingStockId = rollingStockId;
        OrganizationId = organizationId;
        QrCodeValue = qrCodeValue;
        IsActive = true;
        GeneratedAt = DateTime.UtcNow;
        ScanCount = 0;
    }

    public void UpdateImageUrl(string imageUrl)
    {
        if (string.IsNullOrWhiteSpace(imageUrl))
            throw new ArgumentException("Image URL cannot be empty", nameof(imageUrl));

        QrCodeImageUrl = imageUrl;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordScan()
    {
        // Unbounded increment: the counter can overflow past int.MaxValue under unchecked
        // arithmetic.
        ScanCount++;
        LastScannedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Reactivate and Deactivate never throw, so repeating either one is harmless apart from
    /// refreshing UpdatedAt.
    /// </summary>
    public void Reactivate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public static string GenerateQrCodeValue(string organizationCode, string itemCode)
    {
        // Takes the first 6 hex characters of a fresh GUID, so the suffix is uppercase letters A-F
        // and digits. Example shape: "RSP-ORG-ITEM-3FA9C1". Six characters are not guaranteed
        // unique; uniqueness has to be enforced where the value is stored.
        var random = Guid.NewGuid().ToString("N")[..6].ToUpper();
        return $"RSP-{organizationCode}-{itemCode}-{random}";
    }
}
