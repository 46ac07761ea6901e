using NorraTia.Application.DTOs.QrCodes;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.QrCode;

/// <summary>
/// Command to generate QR codes for multiple rolling stock items in bulk
/// </summary>
public class BulkGenerateQrCodesCommand : ICommand<BulkGenerateQrCodesResult>
{
    /// <summary>
    /// List of rolling stock IDs to generate QR codes for
    /// </summary>
    public List<Guid> RollingStockIds { get; set; } = new();

    /// <summary>
    /// Whether the QR codes should be publicly accessible
    /// </summary>
    public bool IsPublic { get; set; } = false;

    /// <summary>
    /// Output format for all QR codes
    /// </summary>
    public QrCodeFormat Format { get; set; } = QrCodeFormat.Png;

    /// <summary>
    /// Size of each QR code in pixels per module
    /// </summary>
    public int PixelsPerModule { get; set; } = 10;

    /// <summary>
    /// Whether to overwrite existing QR codes
    /// </summary>
    public bool OverwriteExisting { get; set; } = false;
}
