using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PrivateWire;

/// <summary>
/// Command to mark all private wires in a conversation as read
/// </summary>
public class MarkPrivateWiresAsReadCommand : ICommand<MarkPrivateWiresAsReadResult>
{
    /// <summary>
    /// Only wires sent by OtherUserId to CurrentUserId are affected, never the reverse direction.
    /// </summary>
    public Guid CurrentUserId { get; set; }
    public Guid OtherUserId { get; set; }
}
