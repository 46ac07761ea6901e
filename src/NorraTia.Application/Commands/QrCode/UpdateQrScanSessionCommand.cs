using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.QrCode;

/// <summary>
/// Command to update QR scan record with session and conversion information
/// </summary>
public class UpdateQrScanSessionCommand : ICommand<UpdateQrScanSessionResult>
{
    /// <summary>
    /// QR scan record ID to update
    /// </summary>
    public Guid QrScanId { get; set; }

    /// <summary>
    /// Duration user spent on the rolling stock page after scanning
    /// </summary>
    public TimeSpan? SessionDuration { get; set; }

    /// <summary>
    /// Whether the scan led to account signup
    /// </summary>
    public bool ConvertedToSignup { get; set; }
}
