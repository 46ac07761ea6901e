using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.QrCode;

/// <summary>
/// Command to record a QR code scan for analytics tracking
/// </summary>
public class RecordQrScanCommand : ICommand<RecordQrScanResult>
{
    /// <summary>
    /// QR code ID that was scanned
    /// </summary>
    public string QrCodeId { get; set; } = string.Empty;

    /// <summary>
    /// Rolling stock item ID that was scanned (optional, for direct ID scans)
    /// </summary>
    public Guid? RollingStockId { get; set; }

    /// <summary>
    /// IP address of the scanner (optional)
    /// </summary>
    public string? ScannerIpAddress { get; set; }

    /// <summary>
    /// User agent of the scanner (optional)
    /// </summary>
    public string? ScannerUserAgent { get; set; }

    /// <summary>
    /// Location from which the scan occurred (optional)
    /// </summary>
    public string? ScannerLocation { get; set; }

    /// <summary>
    /// User ID of the person scanning (optional, for authenticated users)
    /// </summary>
    public Guid? ScannedByUserId { get; set; }

    /// <summary>
    /// Source of the scan (e.g., "mobile_app", "web_browser", "qr_scanner")
    /// </summary>
    public string? ScanSource { get; set; }

    /// <summary>
    /// Referrer URL if scanned via web
    /// </summary>
    public string? ScanReferrer { get; set; }

    /// <summary>
    /// Device information (iOS/Android version, device model, etc.)
    /// </summary>
    public string? DeviceInfo { get; set; }

    /// <summary>
    /// Whether this was a public scan (anonymous user)
    /// </summary>
    public bool IsPublicScan { get; set; }
}
