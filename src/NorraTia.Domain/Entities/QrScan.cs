using NorraTia.SharedKernel;
using System;
using NorraTia.Domain;

namespace NorraTia.Domain.Entities;

/// <summary>
/// Tracks QR code scans for analytics and monitoring
/// </summary>
public class QrScan : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public Guid RollingStockId { get; private set; }
    public virtual RollingStock RollingStock { get; private set; } = null!;

    public string QrCodeId { get; private set; } = string.Empty;

    /// <summary>
    /// When the scan occurred
    /// </summary>
    public DateTime ScanDateTime { get; private set; }

    /// <summary>
    /// IP address of the scanner
    /// </summary>
    public string? ScannerIpAddress { get; private set; }

    /// <summary>
    /// User agent of the scanning device
    /// </summary>
    public string? ScannerUserAgent { get; private set; }

    /// <summary>
    /// Geographic location of scan (if available)
    /// </summary>
    public string? ScannerLocation { get; private set; }

    /// <summary>
    /// User who performed the scan (nullable for anonymous scans)
    /// </summary>
    public Guid? ScannedByUserId { get; private set; }

    /// <summary>
    /// Scan source (public-service, shop-floor-mobile, admin-portal)
    /// </summary>
    public string? ScanSource { get; private set; }

    /// <summary>
    /// Referrer URL (if applicable)
    /// </summary>
    public string? ScanReferrer { get; private set; }

    /// <summary>
    /// Whether this was an anonymous scan
    /// </summary>
    public bool IsPublicScan { get; private set; }

    /// <summary>
    /// Device type/OS information
    /// </summary>
    public string? DeviceInfo { get; private set; }

    /// <summary>
    /// Session duration (if tracked)
    /// </summary>
    public TimeSpan? SessionDuration { get; private set; }

    /// <summary>
    /// Whether the scan led to a conversion (signup, purchase, etc.)
    /// </summary>
    public bool ConvertedToView { get; private set; }
    public bool ConvertedToSignup { get; private set; }

    private QrScan() { } // For EF Core

    public static QrScan Create(
        Guid organizationId,
        Guid rollingStockId,
        string qrCodeId,
        string? scannerIpAddress = null,
        string? scannerUserAgent = null,
        Guid? scannedByUserId = null,
        bool isPublicScan = false,
        string? scanSource = null)
    {
        // OrganizationId is not checked for Guid.Empty here, unlike rollingStockId and qrCodeId.
        if (rollingStockId == Guid.Empty)
            throw new ArgumentException("Rolling stock ID is required", nameof(rollingStockId));
        if (string.IsNullOrWhiteSpace(qrCodeId))
            throw new ArgumentException("QR code ID is required", nameof(qrCodeId));

        // ScanDateTime and CreatedAt each read DateTime.UtcNow separately, so they can differ by a
        // few ticks.
        var scan = new QrScan
        {
            OrganizationId = organizationId,
            RollingStockId = rollingStockId,
            QrCodeId        = qrCodeId,
            ScanDateTime = DateTime.UtcNow,
            ScannerIpAddress = scannerIpAddress,
            ScannerUserAgent = scannerUserAgent,
            ScannedByUserId  = scannedByUserId,
            IsPublicScan     = isPublicScan,
            ScanSource       = scanSource,
            CreatedAt        = DateTime.UtcNow
        };

        // Domain event for audit trail
        scan.AddDomainEvent(new QrCodeScannedEvent(scan));

        return scan;
    }

    /// <summary>
    /// Accepts null or empty values and stores them as given; there is no validation on any of
    /// these setters.
    /// </summary>
    public void UpdateLocation(string location)
    {
        ScannerLocation = location;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateDeviceInfo(string deviceInfo)
    {
        DeviceInfo = deviceInfo;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Conversions are one-way flags: nothing in this class sets them back to false.
    /// </summary>
    public void RecordViewConversion()
    {
        ConvertedToView = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordSignupConversion()
    {
        ConvertedToSignup = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void UpdateSessionDuration(TimeSpan duration)
    {
        SessionDuration = duration;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetReferrer(string? referrer)
    {
        ScanReferrer = referrer;
        UpdatedAt = DateTime.UtcNow;
    }
}

/// <summary>
/// OccurredAt is taken when the event is built, so it differs from the scan's ScanDateTime by only
/// a few ticks.
/// </summary>
public class QrCodeScannedEvent : IDomainEvent
{
    public QrScan QrScan { get; }
    public DateTime OccurredAt { get; }

    public QrCodeScannedEvent(QrScan qrScan)
    {
        QrScan = qrScan;
        OccurredAt = DateTime.UtcNow;
    }
}
