namespace NorraTia.Application.Interfaces;

/// <summary>
/// The sidecar's transport acknowledgement of a turnout command; the position itself is confirmed later
/// by a <c>turnout_position_delta</c> event.
/// </summary>
public sealed record Ue5TurnoutAck(bool Accepted, string? Reason)
{
    public static Ue5TurnoutAck NotAccepted(string reason) => new(false, reason);
}
