using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NorraTia.Application.Interfaces;
using NorraTia.RailCommand.Contracts;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The native <see cref="ISidecarCommandClient"/>: posts JSON commands to the local CommandServer with
/// the per-install paired bearer (<see cref="SidecarTokenProvider"/>), returning the loopback's
/// TRANSPORT-ack only (the contract's "no physical confirmation here"). Offline (no pair / transport
/// failure) is a safe <c>accepted:false</c> ack. HARDEN5: the derived async UI operations (throttle/
/// function/turnout) accept a cancellation token that LINKS to the UI/session lifetime; the e-stop uses a
/// SEPARATE, STRICTLY BOUNDED (≤5 s) timeout — the shared UI token is NEVER reused for it (PATCH 4).
/// </summary>
internal sealed class SidecarCommandClient : ISidecarCommandClient
{
    /// <summary>
    /// Snake-case naming applies to both the request bodies and the ack, so AckDto's VirtualAddress
    /// reads from "virtual_address".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    /// <summary>Strictly bounded e-stop timeout (≤5 s), SEPARATE from the UI token (PATCH 4).</summary>
    private static readonly TimeSpan EmergencyStopTimeout = TimeSpan.FromSeconds(5);
    private readonly HttpClient _http;
    private readonly SidecarTokenProvider _tokens;

    public SidecarCommandClient(HttpClient http, SidecarTokenProvider tokens)
    {
        _http = http;
        _tokens = tokens;
    }

    public Task<Ue5CommandAck> SendThrottleAsync(int virtualAddress, int speedStep, bool forward, CancellationToken cancellationToken = default)
        => PostAsync($"/api/v1/throttle/{virtualAddress}", new { speed_step = speedStep, forward }, cancellationToken);

    public Task<Ue5CommandAck> SendFunctionAsync(int virtualAddress, int function, bool on, CancellationToken cancellationToken = default)
        => PostAsync($"/api/v1/function/{virtualAddress}", new { function, on }, cancellationToken);

    public async Task<Ue5TurnoutAck> SendTurnoutAsync(Guid nodeGuid, string position, CancellationToken cancellationToken = default)
    {
        // A turnout ack carries only accepted and reason; the virtual address in the general ack
        // is dropped.
        var ack = await PostAsync(TurnoutCommandContract.BuildPath(nodeGuid), new TurnoutCommandRequest(position, "Internal"), cancellationToken).ConfigureAwait(false);
        return new Ue5TurnoutAck(ack.Accepted, ack.Reason);
    }

    /// <summary>
    /// Sends the panic-stop with HARDEN5's STRICT separate bounded timeout (≤5 s): never the shared UI
    /// token. A local offline/unpaired e-stop is a no-op ack (the local safety view still asserts stop);
    /// the booth is inert and there is no authority to command.
    /// </summary>
    public async Task<Ue5CommandAck> SendEmergencyStopAllAsync(CancellationToken cancellationToken = default)
    {
        // The timer starts here, so the 5 s bound covers token lookup, both send attempts and
        // reading the ack, not each attempt on its own.
        using var timeoutCts = new CancellationTokenSource(EmergencyStopTimeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);
        // The caller's token is passed separately so only a genuine caller cancellation rethrows;
        // a cancel caused by the 5 s timer alone surfaces through timeoutCts and becomes a
        // not-accepted ack.
        return await PostAsync("/api/v1/throttle/estop-all", new { }, cancellationToken, linkedCts.Token, timeoutCts).ConfigureAwait(false);
    }

    private Task<Ue5CommandAck> PostAsync(string requestUri, object body, CancellationToken cancellationToken)
        => PostAsync(requestUri, body, cancellationToken, cancellationToken, null);

    /// <param name="timeoutCts">Only set for the bounded e-stop; an elapsed timeout maps to an accepted-false ack, while a caller (UI/session) cancellation still propagates (see HARDEN5).</param>
    private async Task<Ue5CommandAck> PostAsync(string requestUri, object body, CancellationToken cancellationToken, CancellationToken effectiveToken, CancellationTokenSource? timeoutCts)
    {
        // At most two passes: the second runs only after a 401 on the first, with a freshly read
        // bearer.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Checked on every pass, so an unpair between attempts ends in an offline ack rather
            // than a send with no bearer.
            string? token;
            try
            {
                token = await _tokens.GetBearerTokenAsync(effectiveToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && timeoutCts is not null && timeoutCts.IsCancellationRequested)
            {
                // The strict bounded e-stop timer (≤5 s) elapsed while reading the bearer; fail closed.
                return Ue5CommandAck.NotAccepted("estop_ack_timeout");
            }
            if (token is null)
            {
                return Ue5CommandAck.NotAccepted("ue5_offline_or_unpaired");
            }

            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, requestUri)
                {
                    Content = JsonContent.Create(body, options: JsonOptions),
                };
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await _http.SendAsync(req, effectiveToken).ConfigureAwait(false);
                // Only the first 401 clears the cached bearer and retries; a second 401 is
                // reported, so a rejected pairing cannot loop.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
                {
                    _tokens.Invalidate();
                    continue; // pairing rotated underfoot: re-read the bearer once
                }
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    return Ue5CommandAck.NotAccepted("unauthorized");
                }
                if (!resp.IsSuccessStatusCode)
                {
                    return Ue5CommandAck.NotAccepted($"http_{(int)resp.StatusCode}");
                }
                // A JSON null body yields a null dto, reported as malformed rather than accepted.
                var dto = await resp.Content.ReadFromJsonAsync<AckDto>(JsonOptions, effectiveToken).ConfigureAwait(false);
                return dto is null
                    ? Ue5CommandAck.NotAccepted("malformed_ack")
                    : new Ue5CommandAck(dto.Accepted, dto.Reason, dto.VirtualAddress);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Caller/session actually cancelled (UI shutdown): OWN its cancellation, never a synthetic
                // fabricated ack — rethrow so the UI aborts cleanly (HARDEN5 Section 11 caller-vs-internal).
                throw;
            }
            catch (OperationCanceledException) when (timeoutCts is not null && timeoutCts.IsCancellationRequested)
            {
                // The strict bounded e-stop timer (≤5 s) elapsed — NO fabricated physical claim; fail closed.
                return Ue5CommandAck.NotAccepted("estop_ack_timeout");
            }
            catch (Exception)
            {
                return Ue5CommandAck.NotAccepted("transport_failure");
            }
        }
        // Reached only if the loop ends through the continue after a 401, so the outcome is
        // reported as unauthorized.
        return Ue5CommandAck.NotAccepted("unauthorized");
    }

    private sealed record AckDto(bool Accepted, string Reason, int VirtualAddress);
}
