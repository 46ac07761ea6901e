namespace NorraTia.App.Desktop.Hosting.Pairing;

/// <summary>
/// The pairing code the operator gave for the sidecar, shared by every token consumer; null while the
/// sidecar asks for none.
/// </summary>
public sealed class SidecarPairingCredential
{
    public string? PairingCode { get; set; }
}
