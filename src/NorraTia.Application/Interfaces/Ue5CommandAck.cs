namespace NorraTia.Application.Interfaces;

/// <summary>
/// The sidecar's transport acknowledgement of a throttle, function or e-stop command: accepted by the
/// loopback, not confirmed by the hardware.
/// </summary>
public sealed record Ue5CommandAck(bool Accepted, string? Reason, int VirtualAddress = 0)
{
    public static Ue5CommandAck NotAccepted(string reason) => new(false, reason);
}
