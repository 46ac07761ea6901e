using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Backend;

/// <summary>
/// The desktop's client of the NorraTia cloud backend: signs in (e-mail and password, or the
/// device-code flow), keeps the session in the <see cref="ITokenStore"/>, refreshes the access
/// token shortly before it expires and sends the catalogs' authorized calls to
/// <see cref="BaseUrl"/>, the environment chosen on the login screen.
/// </summary>
public sealed class BackendClient : IAuthService
{
    /// <summary>A token that expires within this margin is refreshed before it is used.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);

    private readonly ITokenStore _tokenStore;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private Session? _session;
    private PendingDevice? _pendingDevice;

    public BackendClient(ITokenStore tokenStore, HttpClient? http = null)
    {
        _tokenStore = tokenStore;
        Http = http ?? new HttpClient();
    }

    /// <summary>The backend's camelCase JSON, read case-insensitively; enums as names or numbers.</summary>
    public static JsonSerializerOptions JsonOptions { get; } = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public HttpClient Http { get; }

    /// <summary>The backend's base address without a trailing slash; null until an environment is chosen.</summary>
    public string? BaseUrl { get; private set; }

    public bool IsSignedIn => _session is not null;

    public string DisplayName => _session?.DisplayName ?? string.Empty;

    public string OrganizationName => _session?.OrganizationName ?? string.Empty;

    public async Task<AuthResult> SignInAsync(string baseUrl, string email, string password, CancellationToken cancellationToken = default)
    {
        // Trailing slashes are trimmed so every path appended below starts with a single slash.
        BaseUrl = baseUrl.TrimEnd('/');
        try
        {
            using var response = await Http.PostAsJsonAsync(BaseUrl + "/api/auth/login", new { email, password }, JsonOptions, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return AuthResult.Fail(await ReadErrorAsync(response, cancellationToken) ?? $"Sign in failed ({(int)response.StatusCode}).");

            await StartSessionAsync(BaseUrl, response, prior: null, cancellationToken);
            return AuthResult.Ok();
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            // Only transport and JSON failures become a failed result; cancellation still throws
            // to the caller.
            return AuthResult.Fail("Couldn't reach the server: " + ex.Message);
        }
    }

    public async Task<DeviceSignInChallenge?> BeginDeviceSignInAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        try
        {
            using var response = await Http.PostAsJsonAsync(BaseUrl + "/api/auth/device/start", new { }, JsonOptions, cancellationToken);
            if (!response.IsSuccessStatusCode) return null;

            var start = await response.Content.ReadFromJsonAsync<DeviceStartResponse>(JsonOptions, cancellationToken);
            if (start is null) return null;

            // The pending sign-in keeps its own base address, so polling still targets the
            // environment that issued the code. Its expiry is taken from the local clock, e.g.
            // ExpiresIn 900 is fifteen minutes from now.
            _pendingDevice = new PendingDevice(BaseUrl, start.DeviceCode, start.Interval,
                DateTimeOffset.UtcNow.AddSeconds(start.ExpiresIn));
            return new DeviceSignInChallenge(start.UserCode, start.VerificationUri,
                start.VerificationUriComplete ?? string.Empty, start.Interval, start.ExpiresIn);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            return null;
        }
    }

    public async Task<AuthResult> CompleteDeviceSignInAsync(CancellationToken cancellationToken = default)
    {
        if (_pendingDevice is not { } device) return AuthResult.Fail("No browser sign-in is pending.");

        // RFC 8628: poll at the given interval; "slow_down" adds five seconds to it.
        var interval = TimeSpan.FromSeconds(Math.Max(1, device.Interval));
        try
        {
            while (DateTimeOffset.UtcNow < device.ExpiresAt)
            {
                // The wait comes before each poll, so the first request is sent one full interval
                // after the start. An interval of zero or less still waits one second.
                await Task.Delay(interval, cancellationToken);
                using var response = await Http.PostAsJsonAsync(device.BaseUrl + "/api/auth/device/token",
                    new { device.DeviceCode }, JsonOptions, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    _pendingDevice = null;
                    await StartSessionAsync(device.BaseUrl, response, prior: null, cancellationToken);
                    return AuthResult.Ok();
                }

                var error = await ReadErrorAsync(response, cancellationToken);
                // Each "slow_down" adds to the interval, e.g. 5 s becomes 10 s, then 15 s.
                if (error == "slow_down") interval += TimeSpan.FromSeconds(5);
                else if (error != "authorization_pending")
                {
                    // Any other error, or an unreadable error body, ends the pending sign-in.
                    _pendingDevice = null;
                    return AuthResult.Fail(error ?? $"Browser sign-in failed ({(int)response.StatusCode}).");
                }
            }
            _pendingDevice = null;
            return AuthResult.Fail("The sign-in code expired. Start again.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the pending sign-in in place, so polling can be started again
            // until the code expires.
            return AuthResult.Fail("Browser sign-in was cancelled.");
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            return AuthResult.Fail("Couldn't reach the server: " + ex.Message);
        }
    }

    public Task OpenExternalAsync(string uri)
    {
        try
        {
            // Shell execution hands the address to the system's default handler instead of running
            // it as a program.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
        catch
        {
            // No browser could be started; the login screen still shows the code and the address.
        }
        return Task.CompletedTask;
    }

    public async Task<bool> RestoreAsync(CancellationToken cancellationToken = default)
    {
        var payload = await _tokenStore.LoadAsync(cancellationToken);
        if (string.IsNullOrEmpty(payload)) return false;

        Session? session;
        try { session = JsonSerializer.Deserialize<Session>(payload, JsonOptions); }
        catch (JsonException) { return false; }
        if (session is null) return false;

        // The saved tokens are refreshed at once, so the server confirms the session is still good.
        _session = session;
        BaseUrl = session.BaseUrl;
        // RefreshAsync only refreshes when _session is this same instance, which is why it is set
        // first. A network failure also returns null, so an offline restore signs out without
        // clearing the stored tokens.
        if (await RefreshAsync(session, cancellationToken) is not null) return true;
        _session = null;
        return false;
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        var session = _session;
        // The session is dropped before the logout call, so a concurrent token request returns
        // null at once.
        _session = null;
        if (session is not null)
        {
            try
            {
                // The logout answer is disposed unread; its status does not matter.
                using var _ = await Http.PostAsJsonAsync(session.BaseUrl + "/api/auth/logout",
                    new { session.RefreshToken }, JsonOptions, cancellationToken);
            }
            catch (HttpRequestException)
            {
                // The local session is gone either way; the refresh token simply expires on the server.
            }
        }
        // The store is cleared even when nothing was signed in or the logout call failed. Only an
        // exception other than a network error, such as cancellation, skips it.
        await _tokenStore.ClearAsync(cancellationToken);
    }

    /// <summary>
    /// The current access token, refreshed first when it is about to expire. Null when signed out
    /// or when the refresh fails; a refused refresh ends the session.
    /// </summary>
    public async Task<string?> GetValidAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        var session = _session;
        if (session is null) return null;
        // With the one-minute margin, a token expiring in 30 seconds is refreshed, and one
        // expiring in 2 minutes is returned as is.
        if (session.ExpiresAt > DateTimeOffset.UtcNow + RefreshMargin) return session.AccessToken;
        return await RefreshAsync(session, cancellationToken);
    }

    /// <summary>Trades the session's refresh token for new tokens; a refused refresh ends the session.</summary>
    private async Task<string?> RefreshAsync(Session stale, CancellationToken cancellationToken)
    {
        // The wait stays outside the try, so a cancelled wait throws without releasing a gate it
        // never took.
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            // Another caller may have refreshed (or signed out) while this one waited.
            var session = _session;
            if (session is null) return null;
            // Records compare by value, so reference identity is what tells the stale session from
            // a newer one.
            if (!ReferenceEquals(session, stale)) return session.AccessToken;

            using var response = await Http.PostAsJsonAsync(session.BaseUrl + "/api/auth/refresh",
                new { session.RefreshToken }, JsonOptions, cancellationToken);
            // Only these answers end the session. Server errors and timeouts keep it, so a later
            // call can retry.
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                _session = null;
                await _tokenStore.ClearAsync(cancellationToken);
                return null;
            }
            if (!response.IsSuccessStatusCode) return null;

            // The prior session supplies the names when the refresh answer leaves them out.
            return (await StartSessionAsync(session.BaseUrl, response, session, cancellationToken)).AccessToken;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException)
        {
            return null;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    public Task<HttpResponseMessage> GetAsync(string path, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, path, body: null, cancellationToken);

    public Task<HttpResponseMessage> PostAsync(string path, object body, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Post, path, body, cancellationToken);

    public Task<HttpResponseMessage> PutAsync(string path, object body, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Put, path, body, cancellationToken);

    public Task<HttpResponseMessage> DeleteAsync(string path, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Delete, path, body: null, cancellationToken);

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        var token = await GetValidAccessTokenAsync(cancellationToken);
        // Callers get an exception rather than a response when signed out or when the refresh
        // failed.
        if (token is null || BaseUrl is null) throw new InvalidOperationException("Not signed in.");

        using var request = new HttpRequestMessage(method, BaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The runtime type is serialized, so anonymous bodies passed as object keep their
        // properties.
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        // The request is disposed on return; the response belongs to the caller.
        return await Http.SendAsync(request, cancellationToken);
    }

    /// <summary>Takes the tokens of a sign-in or refresh answer as the session and saves it.</summary>
    private async Task<Session> StartSessionAsync(string baseUrl, HttpResponseMessage response, Session? prior, CancellationToken cancellationToken)
    {
        var tokens = await response.Content.ReadFromJsonAsync<TokenResponse>(JsonOptions, cancellationToken)
            ?? throw new JsonException("The server answered without tokens.");
        // The expiry is taken from the local clock at receipt, e.g. ExpiresIn 3600 is one hour
        // from now.
        var session = new Session(baseUrl, tokens.AccessToken, tokens.RefreshToken,
            DateTimeOffset.UtcNow.AddSeconds(tokens.ExpiresIn),
            tokens.DisplayName ?? prior?.DisplayName ?? string.Empty,
            tokens.OrganizationName ?? prior?.OrganizationName ?? string.Empty);
        _session = session;
        // The saved JSON includes the refresh token and base address that RestoreAsync reads back.
        await _tokenStore.SaveAsync(JsonSerializer.Serialize(session, JsonOptions), cancellationToken);
        return session;
    }

    private static async Task<string?> ReadErrorAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            // Null when the body is not JSON, cannot be read, or has no error field.
            return (await response.Content.ReadFromJsonAsync<ErrorResponse>(JsonOptions, cancellationToken))?.Error;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private sealed record Session(string BaseUrl, string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt,
        string DisplayName, string OrganizationName);

    private sealed record TokenResponse(string AccessToken, string RefreshToken, int ExpiresIn,
        string? DisplayName, string? OrganizationName);

    private sealed record DeviceStartResponse(string DeviceCode, string UserCode, string VerificationUri,
        string? VerificationUriComplete, int Interval, int ExpiresIn);

    private sealed record PendingDevice(string BaseUrl, string DeviceCode, int Interval, DateTimeOffset ExpiresAt);

    private sealed record ErrorResponse(string? Error);
}
