namespace NorraTia.App.Desktop.Hosting.Pairing;

/// <summary>
/// Redeems a pairing code with a sidecar. Two input shapes —
/// <see cref="PairAsync"/> takes the decomposed host/port/code fields,
/// <see cref="PairFromQrAsync"/> takes a scanned QR payload.
/// </summary>
public interface ISidecarPairingClient
{
    /// <summary>
    /// Host, port and pairing code arrive already split out, unlike the QR form below.
    /// </summary>
    Task<SidecarPairingResult> PairAsync(
        string host,
        int port,
        string pairingCode,
        string originatorDisplay,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The scanned text is passed raw; host, port and code are read from inside it.
    /// </summary>
    Task<SidecarPairingResult> PairFromQrAsync(
        string qrPayload,
        string originatorDisplay,
        CancellationToken cancellationToken = default);
}
