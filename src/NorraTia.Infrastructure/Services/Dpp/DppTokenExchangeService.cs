using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services.Dpp;

/// <summary>
/// The OAuth2 token endpoint calls (RFC 6749 §4.1.3 authorization_code, §6 refresh_token) for a
/// DppPlatform, with this app's credentials from configuration: Dpp:{Platform}:TokenUrl,
/// Dpp:{Platform}:ClientId and Dpp:{Platform}:ClientSecret. The client authenticates with HTTP Basic
/// unless Dpp:{Platform}:ClientAuthentication is "Body" (client_id/client_secret in the form).
/// Without a configured token URL and credentials nothing is sent and the result reports failure.
/// </summary>
public class DppTokenExchangeService : IDppTokenExchangeService, IDppOAuthTokenRefresher
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<DppTokenExchangeService> _logger;

    public DppTokenExchangeService(IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<DppTokenExchangeService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Missing configuration becomes an empty string, which RequestTokenAsync treats as not
    /// configured.
    /// </summary>
    public Task<OAuthTokenResult> ExchangeCodeForTokensAsync(DppPlatform platform, string code, string redirectUri, CancellationToken cancellationToken = default) =>
        ExchangeCodeForTokensAsync(platform, code, redirectUri,
            _configuration[$"Dpp:{platform}:ClientId"] ?? string.Empty,
            _configuration[$"Dpp:{platform}:ClientSecret"] ?? string.Empty,
            cancellationToken);

    public Task<OAuthTokenResult> ExchangeCodeForTokensAsync(DppPlatform platform, string code, string redirectUri, string clientId, string clientSecret, CancellationToken cancellationToken = default) =>
        RequestTokenAsync(platform, clientId, clientSecret, new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirectUri
        }, cancellationToken);

    public Task<OAuthTokenResult> RefreshTokenAsync(DppPlatform platform, string refreshToken, CancellationToken cancellationToken = default) =>
        RequestTokenAsync(platform,
            _configuration[$"Dpp:{platform}:ClientId"] ?? string.Empty,
            _configuration[$"Dpp:{platform}:ClientSecret"] ?? string.Empty,
            new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken
            }, cancellationToken);

    /// <summary>
    /// This maps to the refresher's result type; ExpiresIn and Scopes are not carried over.
    /// </summary>
    async Task<DppTokenRefreshResult> IDppOAuthTokenRefresher.RefreshTokenAsync(DppPlatform platform, string refreshToken, CancellationToken cancellationToken)
    {
        var result = await RefreshTokenAsync(platform, refreshToken, cancellationToken);
        return new DppTokenRefreshResult
        {
            Success = result.Success,
            AccessToken = result.AccessToken,
            RefreshToken = result.RefreshToken,
            ExpiresAt = result.ExpiresAt,
            ErrorMessage = result.ErrorMessage
        };
    }

    private async Task<OAuthTokenResult> RequestTokenAsync(DppPlatform platform, string clientId, string clientSecret, Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        var tokenUrl = _configuration[$"Dpp:{platform}:TokenUrl"];
        // This is checked before the request is built, so a missing URL or credential never sends
        // anything.
        if (string.IsNullOrEmpty(tokenUrl) || string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientSecret))
        {
            return new OAuthTokenResult { Success = false, ErrorMessage = $"OAuth client credentials for {platform} are not configured" };
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, tokenUrl);
        // Body authentication adds the credentials to the form. The Basic path leaves the form
        // holding only the grant fields.
        if (string.Equals(_configuration[$"Dpp:{platform}:ClientAuthentication"], "Body", StringComparison.OrdinalIgnoreCase))
        {
            form["client_id"] = clientId;
            form["client_secret"] = clientSecret;
        }
        else
        {
            // RFC 6749 §2.3.1 form-encodes the client id and secret before they are joined with
            // ':' and Base64-encoded, so a ':' inside either value cannot split the pair.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Uri.EscapeDataString(clientId)}:{Uri.EscapeDataString(clientSecret)}")));
        }
        request.Content = new FormUrlEncodedContent(form);

        try
        {
            using var response = await _httpClientFactory.CreateClient().SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // An empty or whitespace body parses as an empty object, so it reaches the failure
            // branch with "HTTP {status}" as its message. Any other non-JSON body throws
            // JsonException, which is caught below.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var json = doc.RootElement;

            // A 2xx response without access_token is also a failure. The message prefers
            // error_description, then error, then the status code.
            if (!response.IsSuccessStatusCode || !json.TryGetProperty("access_token", out var accessToken))
            {
                var error = Text(json, "error_description") ?? Text(json, "error") ?? $"HTTP {(int)response.StatusCode}";
                // Only the grant type is logged, never the form, which can hold the secret or the
                // code.
                _logger.LogWarning("{Grant} for {Platform} failed: {Error}", form["grant_type"], platform, error);
                return new OAuthTokenResult { Success = false, ErrorMessage = error };
            }

            // expires_in may be a number or a numeric string; anything else gives 0. A value of
            // 3600 sets ExpiresAt one hour from now, while 0 or a missing value leaves ExpiresAt
            // null.
            var expiresIn = json.TryGetProperty("expires_in", out var expires)
                ? expires.ValueKind == JsonValueKind.Number ? expires.GetInt32() : int.TryParse(expires.GetString(), out var seconds) ? seconds : 0
                : 0;
            return new OAuthTokenResult
            {
                Success = true,
                AccessToken = accessToken.GetString(),
                RefreshToken = Text(json, "refresh_token"),
                ExpiresIn = expiresIn,
                ExpiresAt = expiresIn > 0 ? DateTime.UtcNow.AddSeconds(expiresIn) : null,
                Scopes = (Text(json, "scope") ?? string.Empty).Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).ToList()
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "{Grant} for {Platform} failed", form["grant_type"], platform);
            return new OAuthTokenResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// The object check keeps a JSON array or scalar root from throwing here.
    /// </summary>
    private static string? Text(JsonElement json, string name) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
