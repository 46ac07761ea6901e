using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.App.Desktop.Hosting.Pairing;
using NorraTia.RailCommand.Contracts;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Desktop-side acquisition of the Bearer token the embedded sidecar demands.
/// The Desktop host registers itself with <c>POST /api/v1/auth/pair</c> and caches the session
/// token in memory only. When the token is within the refresh window it's refreshed in
/// place via <c>POST /api/v1/auth/refresh</c>; when refresh fails we fall back to a fresh pair.
/// A device that is not yet claimed sends its pairing code with the pair request.
/// </summary>
internal sealed class SidecarTokenProvider : IDisposable
{
    /// <summary>Stable identifier sent to the sidecar's pair endpoint (same for every run).</summary>
    private const string HostDisplayName = "RailCommand Desktop Host";

    /// <summary>Refresh when the token is this close to its <c>expiresAt</c>.</summary>
    private static readonly TimeSpan RefreshSkew = TimeSpan.FromSeconds(30);

    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        PairingContract.JsonSerializerOptions;

    private readonly HttpClient _http;
    private readonly SidecarPairingCredential? _credential;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private string? _token;
    private DateTimeOffset _expiresAt = DateTimeOffset.MinValue;

    public SidecarTokenProvider(HttpClient http)
        : this(http, credential: null) { }

    public SidecarTokenProvider(HttpClient http, SidecarPairingCredential? credential)
    {
        _http = http;
        _credential = credential;
    }

    /// <summary>
    /// Forget the cached session token. The next <see cref="GetBearerTokenAsync"/> re-pairs.
    /// </summary>
    public void Invalidate()
    {
        _token = null;
        _expiresAt = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Returns a bearer token, refreshing or re-pairing as needed.
    /// </summary>
    public async Task<string?> GetBearerTokenAsync(CancellationToken cancellationToken = default)
    {
        // Fast path without the gate: a token still more than RefreshSkew (30 s) from expiry is
        // returned as is, so a token expiring at 12:00:30 is served until 12:00:00.
        if (_token is not null && DateTimeOffset.UtcNow < _expiresAt - RefreshSkew)
            return _token;

        // One caller at a time refreshes or pairs; later callers wait here and then usually hit
        // the re-check below.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-check under the lock; a concurrent waiter may have already refreshed.
            if (_token is not null && DateTimeOffset.UtcNow < _expiresAt - RefreshSkew)
                return _token;

            PairResponse? next = null;
            // Refresh needs the current token as its Bearer credential, so with no cached token it
            // goes straight to pairing.
            if (_token is not null)
                next = await TryRefreshAsync(_token, cancellationToken).ConfigureAwait(false);

            // A failed or rejected refresh yields null, which falls through to a fresh pair.
            next ??= await TryPairAsync(cancellationToken).ConfigureAwait(false);

            // A success body with an empty token counts as a failure, so the cache is cleared
            // rather than left holding a stale value.
            if (next is null || string.IsNullOrEmpty(next.Token))
            {
                Invalidate();
                return null;
            }

            _token = next.Token;
            _expiresAt = next.ExpiresAt;
            return _token;
        }
        finally
        {
            // Released in finally so a throw or cancellation from WaitAsync's callers never leaves
            // the gate held.
            _gate.Release();
        }
    }

    private async Task<PairResponse?> TryPairAsync(CancellationToken cancellationToken)
    {
        // Transport, timeout/cancellation and bad-JSON failures all become null so
        // GetBearerTokenAsync can fall back or give up instead of throwing.
        try
        {
            // A device that is not yet claimed sends its pairing code with the request.
            using var resp = await _http.PostAsJsonAsync(
                "/api/v1/auth/pair",
                new PairRequest(HostDisplayName, _credential?.PairingCode, 2),
                JsonOptions,
                cancellationToken).ConfigureAwait(false);

            // A non-success status returns null without reading the body.
            return resp.IsSuccessStatusCode
                ? await resp.Content.ReadFromJsonAsync<PairResponse>(JsonOptions, cancellationToken).ConfigureAwait(false)
                : null;
        }
        catch (HttpRequestException)                { return null; }
        catch (TaskCanceledException)               { return null; }
        catch (System.Text.Json.JsonException)      { return null; }
    }

    private async Task<PairResponse?> TryRefreshAsync(string currentToken, CancellationToken cancellationToken)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "/api/v1/auth/refresh");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", currentToken);

            // Sent by hand rather than through a default header so only this request carries the
            // old token.
            using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
            return resp.IsSuccessStatusCode
                ? await resp.Content.ReadFromJsonAsync<PairResponse>(JsonOptions, cancellationToken).ConfigureAwait(false)
                : null;
        }
        catch (HttpRequestException)                { return null; }
        catch (TaskCanceledException)               { return null; }
        catch (System.Text.Json.JsonException)      { return null; }
    }

    /// <summary>
    /// Disposes only the gate; the HttpClient is passed in and not owned here.
    /// </summary>
    public void Dispose() => _gate.Dispose();
}
