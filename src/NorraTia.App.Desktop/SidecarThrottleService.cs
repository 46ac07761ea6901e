using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The native <see cref="IThrottleService"/>: the engine host's throttle-assignment control API at
/// <c>/v1/throttle</c> with the paired bearer (<see cref="SidecarTokenProvider"/>). Unpaired or unreachable,
/// the board is null and assign/release are not accepted.
/// </summary>
internal sealed class SidecarThrottleService : IThrottleService
{
    /// <summary>
    /// Bodies are written and read in snake_case, in both directions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HttpClient _http;
    private readonly SidecarTokenProvider _tokens;

    public SidecarThrottleService(HttpClient http, SidecarTokenProvider tokens)
    {
        _http = http;
        _tokens = tokens;
    }

    public async Task<ThrottleAssignmentBoardView?> GetBoardAsync(CancellationToken cancellationToken = default)
    {
        using var resp = await SendAsync(HttpMethod.Get, "/v1/throttle", null, cancellationToken).ConfigureAwait(false);
        // Null both when offline or unpaired and for any unsuccessful status.
        return resp is { IsSuccessStatusCode: true }
            ? await resp.Content.ReadFromJsonAsync<ThrottleAssignmentBoardView>(JsonOptions, cancellationToken).ConfigureAwait(false)
            : null;
    }

    public async Task<AssignThrottleResultView> AssignAsync(AssignThrottleRequest request, CancellationToken cancellationToken = default)
    {
        using var resp = await SendAsync(HttpMethod.Post, "/v1/throttle/assign", request, cancellationToken).ConfigureAwait(false);
        if (resp is not { IsSuccessStatusCode: true })
            return new AssignThrottleResultView(false, request.VirtualAddress, resp is null ? "sidecar_offline_or_unpaired" : $"http_{(int)resp.StatusCode}");
        // A body of JSON null becomes "malformed_reply".
        return await resp.Content.ReadFromJsonAsync<AssignThrottleResultView>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? new AssignThrottleResultView(false, request.VirtualAddress, "malformed_reply");
    }

    public async Task<bool> ReleaseAsync(int virtualAddress, CancellationToken cancellationToken = default)
    {
        using var resp = await SendAsync(HttpMethod.Post, $"/v1/throttle/{virtualAddress}/release", null, cancellationToken).ConfigureAwait(false);
        return resp is { IsSuccessStatusCode: true };
    }

    /// <summary>Null when there is no bearer or the host cannot be reached; a 401 re-reads the bearer once.</summary>
    private async Task<HttpResponseMessage?> SendAsync(HttpMethod method, string requestUri, object? body, CancellationToken cancellationToken)
    {
        // At most two sends: the second happens only after a 401.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var token = await _tokens.GetBearerTokenAsync(cancellationToken).ConfigureAwait(false);
            if (token is null)
                return null;
            // The request and its content are rebuilt on each attempt, since a request message
            // cannot be sent twice.
            using var req = new HttpRequestMessage(method, requestUri);
            if (body is not null)
                req.Content = JsonContent.Create(body, options: JsonOptions);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            HttpResponseMessage resp;
            try
            {
                resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // TaskCanceledException covers both timeouts and cancellation, so either returns
                // null instead of throwing.
                return null;
            }
            // A second 401 is returned to the caller as is.
            if (resp.StatusCode != System.Net.HttpStatusCode.Unauthorized || attempt == 1)
                return resp;
            resp.Dispose();
            // The rejected response is disposed before the retry, and the bearer is invalidated so
            // the retry asks for it again.
            _tokens.Invalidate();
        }
        return null;
    }
}
