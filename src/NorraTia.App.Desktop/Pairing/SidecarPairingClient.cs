using System.Net.Http.Json;
using System.Text.Json;
using NorraTia.RailCommand.Contracts;

namespace NorraTia.App.Desktop.Hosting.Pairing;

/// <summary>
/// Redeems a pairing code with <c>POST /api/v1/auth/pair</c> on the given sidecar (Pairing v2 JSON).
/// The factory builds a client for the sidecar's base address.
/// </summary>
public sealed class SidecarPairingClient(Func<Uri, HttpClient> httpFactory) : ISidecarPairingClient
{
    public async Task<SidecarPairingResult> PairAsync(
        string host,
        int port,
        string pairingCode,
        string originatorDisplay,
        CancellationToken cancellationToken = default)
    {
        var options = PairingContract.JsonSerializerOptions;
        try
        {
            // A client is built for this host and port on every call and disposed afterwards.
            using var http = httpFactory(new UriBuilder(PairingContract.DefaultProtocol, host, port).Uri);
            using var resp = await http.PostAsJsonAsync(
                PairingContract.PairPath,
                new PairRequest(originatorDisplay, pairingCode),
                options,
                cancellationToken).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode)
                return new SidecarPairingResult(await resp.Content.ReadFromJsonAsync<PairResponse>(options, cancellationToken).ConfigureAwait(false));
            // A non-JSON error body throws JsonException, which is caught below.
            var error = await resp.Content.ReadFromJsonAsync<PairErrorResponse>(options, cancellationToken).ConfigureAwait(false);
            // Without a detail the status is reported, e.g. "http_404".
            return new SidecarPairingResult(null, error?.Reason, error?.Detail ?? $"http_{(int)resp.StatusCode}");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Timeouts and cancellation both come back as a result, not an exception; the detail
            // is the exception type name, e.g. "TaskCanceledException".
            return new SidecarPairingResult(null, null, ex.GetType().Name);
        }
    }

    public Task<SidecarPairingResult> PairFromQrAsync(
        string qrPayload,
        string originatorDisplay,
        CancellationToken cancellationToken = default)
    {
        PairingQrPayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<PairingQrPayload>(qrPayload, PairingContract.JsonSerializerOptions);
        }
        catch (JsonException)
        {
            payload = null;
        }
        // An unreadable payload, or JSON null, fails as InvalidCode without any network call.
        return payload is null
            ? Task.FromResult(new SidecarPairingResult(null, PairingErrorReason.InvalidCode, "unreadable_qr_payload"))
            : PairAsync(payload.Host, payload.Port, payload.Code, originatorDisplay, cancellationToken);
    }
}
