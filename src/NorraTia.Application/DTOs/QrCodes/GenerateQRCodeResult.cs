namespace NorraTia.Application.DTOs.QrCodes;

/// <summary>
/// A generated QR code: the PNG image and the value and URL it encodes.
/// </summary>
public class GenerateQRCodeResult
{
    public byte[] ImageBytes { get; set; } = Array.Empty<byte>();
    public string QrCodeValue { get; set; } = string.Empty;
    public string QrCodeUrl { get; set; } = string.Empty;
}
