using NorraTia.Application.DTOs.PrivateWire;

namespace NorraTia.Application.Commands.PrivateWire;

/// <summary>
/// Result of sending a private wire
/// </summary>
public class SendPrivateWireResult
{
    /// <summary>
    /// Wire is set only when Success is true.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public PrivateWireDto? Wire { get; set; }
}
