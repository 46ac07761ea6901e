namespace NorraTia.Application.DTOs.QrCodes;

/// <summary>
/// A rolling stock item's QR code with the URL it encodes and its scan counts.
/// </summary>
public class QrCodeDto
{
    public Guid Id { get; set; }
    public Guid RollingStockId { get; set; }
    public string QrCodeValue { get; set; } = string.Empty;
    public string? QrCodeImageUrl { get; set; }
    public string QrCodeUrl { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime GeneratedAt { get; set; }
    public DateTime? LastScannedAt { get; set; }
    public int ScanCount { get; set; }
    public string? ItemName { get; set; }
    public string? ItemNumber { get; set; }
    public string? Railroad { get; set; }
}

/// <summary>
/// One item's outcome in a bulk QR code run.
/// </summary>
public class QrCodeBulkResult
{
    public Guid RollingStockId { get; set; }
    public QrCodeDto? QrCode { get; set; }
    public byte[]? ImageData { get; set; }
    public string? SvgData { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
