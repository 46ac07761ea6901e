using NorraTia.Application.DTOs.QrCodes;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.QrCode;

/// <summary>
/// Command to generate a QR code for a rolling stock item
/// </summary>
public class GenerateQrCodeCommand : ICommand<GenerateQrCodeResult>, ITrackedCommand
{
    /// <summary>
    /// Rolling stock item ID for which to generate QR code
    /// </summary>
    public Guid RollingStockId { get; set; }

    /// <summary>
    /// Whether the QR code should be publicly accessible
    /// </summary>
    public bool IsPublic { get; set; } = false;

    /// <summary>
    /// Output format for the QR code image
    /// </summary>
    public QrCodeFormat Format { get; set; }

    /// <summary>
    /// Size of the QR code in pixels per module (for PNG format)
    /// </summary>
    public int PixelsPerModule { get; set; } = 10;

    /// <summary>
    /// Operation code for bulk operation tracking
    /// </summary>
    public string OperationCode => "QR_SINGLE";
}
