namespace NorraTia.Application.Commands.PrivateWire;

/// <summary>
/// Result of marking private wires as read
/// </summary>
public class MarkPrivateWiresAsReadResult
{
    /// <summary>
    /// MarkedCount is 0 both when nothing was unread and when the call failed.
    /// </summary>
    public bool Success { get; set; }
    public int MarkedCount { get; set; }
    public string? ErrorMessage { get; set; }
}
