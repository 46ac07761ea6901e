using NorraTia.RailCommand.Contracts;

namespace NorraTia.App.Desktop.Hosting.Pairing;

/// <summary>
/// Outcome of a pairing attempt: the sidecar's pair response, or the reason it refused
/// (<see cref="Reason"/> is null when the sidecar could not be reached or read).
/// </summary>
public sealed record SidecarPairingResult(PairResponse? Response, PairingErrorReason? Reason = null, string? Detail = null)
{
    public bool Succeeded => Response is not null;
}
