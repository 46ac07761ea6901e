/*
 * Manages an organization's platform connections and their OAuth tokens. Connections are rows in
 * the tenant context, looked up by id or by organization and platform, and soft-deleted rows are
 * skipped in every lookup. Code exchange and refresh call the token exchange service and store the
 * tokens on the connection. Token reads go through ValidAccessTokenAsync, which refreshes when
 * needed, and a failed refresh marks the connection expired. The overloads that take the
 * organization id first wrap the others, turning InvalidOperationException into a failure result
 * or null. Revocation disconnects the connection locally whether or not the platform accepts it.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp.Core;

/// <summary>
/// The platform connections of an organization and their OAuth tokens. The consent URL comes from
/// Dpp:{Platform}:AuthorizationUrl, ClientId and Scopes; code exchange and refresh go to the
/// platform's token endpoint through <see cref="IDppTokenExchangeService"/>; revocation posts the
/// token to Dpp:{Platform}:RevokeUrl (RFC 7009) when one is configured. Without configured client
/// credentials nothing is granted: the consent URL, exchange and refresh refuse.
/// </summary>
public class DppOAuthService : IDppOAuthService
{
    private readonly TenantDbContext _dbContext;
    private readonly IDppTokenExchangeService _tokenExchange;
    private readonly IEncryptionService _encryptionService;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<DppOAuthService> _logger;

    public DppOAuthService(
        TenantDbContext dbContext,
        IDppTokenExchangeService tokenExchange,
        IEncryptionService encryptionService,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<DppOAuthService> logger)
    {
        _dbContext = dbContext;
        _tokenExchange = tokenExchange;
        _encryptionService = encryptionService;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    public string GetAuthorizationUrl(DppPlatform platform, Guid organizationId, string redirectUri, string? state = null)
    {
        // The authorization URL and client id are both required; scopes are optional and added
        // only when configured.
        var authorizationUrl = _configuration[$"Dpp:{platform}:AuthorizationUrl"];
        var clientId = _configuration[$"Dpp:{platform}:ClientId"];
        if (string.IsNullOrEmpty(authorizationUrl) || string.IsNullOrEmpty(clientId))
        {
            throw new InvalidOperationException($"OAuth for {platform} is not configured");
        }

        // A null state is replaced by a fresh Guid in 32-character hex form; the values are
        // escaped, while the keys are fixed names.
        var query = new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["redirect_uri"] = redirectUri,
            ["response_type"] = "code",
            ["state"] = state ?? Guid.NewGuid().ToString("N")
        };
        var scopes = _configuration[$"Dpp:{platform}:Scopes"];
        if (!string.IsNullOrEmpty(scopes)) query["scope"] = scopes;

        // The query is joined with "&" when the configured URL already has one, else with "?";
        // e.g. a URL already holding ?prompt=consent continues with &client_id=....
        return authorizationUrl + (authorizationUrl.Contains('?') ? "&" : "?") +
               string.Join("&", query.Select(p => $"{p.Key}={Uri.EscapeDataString(p.Value)}"));
    }

    public async Task<DppPlatformConnection> ExchangeCodeAsync(DppPlatform platform, string code, Guid organizationId, string redirectUri, CancellationToken cancellationToken = default)
    {
        // Tokens are fetched before any row is touched, so a failed exchange throws with nothing
        // added or saved.
        var tokens = await _tokenExchange.ExchangeCodeForTokensAsync(platform, code, redirectUri, cancellationToken);
        if (!tokens.Success || string.IsNullOrEmpty(tokens.AccessToken))
        {
            throw new InvalidOperationException(tokens.ErrorMessage ?? $"{platform} returned no access token");
        }

        // An existing non-deleted connection for the organization and platform is reused, so
        // reconnecting updates one row rather than adding another; scopes are stored as one
        // space-separated string.
        var connection = await GetConnectionAsync(platform, organizationId, cancellationToken);
        if (connection is null)
        {
            connection = DppPlatformConnection.Create(organizationId, platform);
            _dbContext.DppPlatformConnections.Add(connection);
        }

        connection.SetCredentials(tokens.AccessToken, tokens.RefreshToken, tokens.ExpiresAt, string.Join(" ", tokens.Scopes),
            tokens.AccountId, tokens.AccountName, tokens.ProfilePictureUrl);
        await _dbContext.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Connected {Platform} for organization {OrganizationId}", platform, organizationId);
        return connection;
    }

    /// <summary>
    /// Both overloads throw when the connection is missing; otherwise they return the token,
    /// refreshed first when needed.
    /// </summary>
    public async Task<string> GetValidAccessTokenAsync(Guid connectionId, CancellationToken cancellationToken = default) =>
        await ValidAccessTokenAsync(await GetConnectionAsync(connectionId, cancellationToken)
            ?? throw new InvalidOperationException($"Connection {connectionId} not found"), cancellationToken);

    public async Task<string> GetValidAccessTokenAsync(DppPlatform platform, Guid organizationId, CancellationToken cancellationToken = default) =>
        await ValidAccessTokenAsync(await GetConnectionAsync(platform, organizationId, cancellationToken)
            ?? throw new InvalidOperationException($"No {platform} connection for organization {organizationId}"), cancellationToken);

    public async Task RefreshTokenAsync(Guid connectionId, CancellationToken cancellationToken = default) =>
        await RefreshAsync(await GetConnectionAsync(connectionId, cancellationToken)
            ?? throw new InvalidOperationException($"Connection {connectionId} not found"), cancellationToken);

    public async Task RevokeTokenAsync(Guid connectionId, CancellationToken cancellationToken = default) =>
        await RevokeAsync(await GetConnectionAsync(connectionId, cancellationToken)
            ?? throw new InvalidOperationException($"Connection {connectionId} not found"), cancellationToken);

    /// <summary>
    /// This checks only the status and that a token is present; an expired token still counts as
    /// connected here.
    /// </summary>
    public async Task<bool> IsConnectedAsync(DppPlatform platform, Guid organizationId, CancellationToken cancellationToken = default) =>
        (await GetConnectionAsync(platform, organizationId, cancellationToken)) is { Status: ConnectionStatus.Connected, AccessToken: not null };

    public Task<List<DppPlatformConnection>> GetConnectionsAsync(Guid organizationId, CancellationToken cancellationToken = default) =>
        _dbContext.DppPlatformConnections
            .Where(c => c.OrganizationId == organizationId && c.DeletedAt == null)
            .OrderBy(c => c.Platform)
            .ToListAsync(cancellationToken);

    public Task<DppPlatformConnection?> GetConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default) =>
        _dbContext.DppPlatformConnections.FirstOrDefaultAsync(c => c.Id == connectionId && c.DeletedAt == null, cancellationToken);

    public Task<DppPlatformConnection?> GetConnectionAsync(DppPlatform platform, Guid organizationId, CancellationToken cancellationToken = default) =>
        _dbContext.DppPlatformConnections.FirstOrDefaultAsync(
            c => c.OrganizationId == organizationId && c.Platform == platform && c.DeletedAt == null, cancellationToken);

    /// <summary>
    /// Tokens that have already expired also match, since any expiry before the horizon counts. For
    /// example, withinHours 24 includes both a token that expired yesterday and one expiring in 23
    /// hours, soonest first.
    /// </summary>
    public Task<List<DppPlatformConnection>> GetExpiringConnectionsAsync(int withinHours = 24, CancellationToken cancellationToken = default)
    {
        var horizon = DateTime.UtcNow.AddHours(withinHours);
        return _dbContext.DppPlatformConnections
            .Where(c => c.Status == ConnectionStatus.Connected && c.DeletedAt == null &&
                        c.TokenExpiresAt != null && c.TokenExpiresAt < horizon)
            .OrderBy(c => c.TokenExpiresAt)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Valid when connected with an access token that has not expired or could be refreshed.
    /// </summary>
    public async Task<ConnectionValidationResult> ValidateConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default)
    {
        // A missing connection yields an invalid result that carries only an error message.
        var connection = await GetConnectionAsync(connectionId, cancellationToken);
        if (connection is null) return new ConnectionValidationResult { ErrorMessage = "Connection not found" };

        var result = new ConnectionValidationResult
        {
            AccountId = connection.ExternalAccountId,
            AccountName = connection.ExternalAccountName,
            GrantedScopes = (connection.Scopes ?? string.Empty).Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).ToList()
        };
        // Scopes are split on spaces or commas. Validation can refresh and save the token; only
        // InvalidOperationException becomes an invalid result, and other exceptions propagate.
        try
        {
            await ValidAccessTokenAsync(connection, cancellationToken);
            result.IsValid = true;
        }
        catch (InvalidOperationException ex)
        {
            result.ErrorMessage = ex.Message;
        }
        // This is read after the attempt, so it reflects any refresh that just happened.
        result.TokenExpiresAt = connection.TokenExpiresAt;
        return result;
    }

    public async Task<string?> GetGoogleDeveloperTokenAsync(CancellationToken cancellationToken = default)
    {
        var settings = await _dbContext.DppSystemSettings
            .FirstOrDefaultAsync(s => s.Platform == DppPlatform.Google && s.IsEnabled, cancellationToken);
        // Null when there is no enabled Google setting, the stored token is empty, or decryption
        // fails.
        return settings?.DeveloperTokenEncrypted is { Length: > 0 } encrypted && _encryptionService.TryDecrypt(encrypted, out var token)
            ? token
            : null;
    }

    public async Task<DppOAuthTokenResult> ExchangeCodeAsync(Guid organizationId, DppPlatform platform, string code, string redirectUri, CancellationToken cancellationToken = default)
    {
        try
        {
            // Wraps the overload that returns the connection; configuration and exchange failures
            // become a failure result rather than an exception.
            return ToResult(await ExchangeCodeAsync(platform, code, organizationId, redirectUri, cancellationToken));
        }
        catch (InvalidOperationException ex)
        {
            return new DppOAuthTokenResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    public async Task<DppOAuthTokenResult?> RefreshTokenAsync(Guid organizationId, DppPlatform platform, CancellationToken cancellationToken = default)
    {
        var connection = await GetConnectionAsync(platform, organizationId, cancellationToken);
        // Null means no connection exists, which callers can tell apart from a failed refresh
        // result.
        if (connection is null) return null;
        try
        {
            await RefreshAsync(connection, cancellationToken);
            return ToResult(connection);
        }
        catch (InvalidOperationException ex)
        {
            return new DppOAuthTokenResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    public async Task<string?> GetAccessTokenAsync(Guid organizationId, DppPlatform platform, CancellationToken cancellationToken = default)
    {
        var connection = await GetConnectionAsync(platform, organizationId, cancellationToken);
        // Null only when there is no connection; a disconnected connection or a failed refresh
        // still throws.
        return connection is null ? null : await ValidAccessTokenAsync(connection, cancellationToken);
    }

    public async Task RevokeTokensAsync(Guid organizationId, DppPlatform platform, CancellationToken cancellationToken = default)
    {
        var connection = await GetConnectionAsync(platform, organizationId, cancellationToken);
        // Without a connection this does nothing.
        if (connection is not null) await RevokeAsync(connection, cancellationToken);
    }

    /// <summary>
    /// The stored access token, refreshed first when it expires within five minutes.
    /// </summary>
    private async Task<string> ValidAccessTokenAsync(DppPlatformConnection connection, CancellationToken cancellationToken)
    {
        // A disconnected connection, or one with no token, has nothing to refresh from here, so it
        // throws at once.
        if (connection.Status is ConnectionStatus.Disconnected || string.IsNullOrEmpty(connection.AccessToken))
        {
            throw new InvalidOperationException($"{connection.Platform} is not connected");
        }

        // Any status other than Connected, such as expired, is refreshed whatever time the token
        // has left; a connected token is refreshed when it expires within five minutes.
        if (connection.Status != ConnectionStatus.Connected || connection.IsTokenExpiringSoon(5))
        {
            await RefreshAsync(connection, cancellationToken);
        }

        // RefreshAsync updates this same connection object, so after a refresh this returns the
        // new token.
        return connection.AccessToken!;
    }

    /// <summary>
    /// Stores the new access token, expiry and any rotated refresh token; a failed refresh marks the
    /// connection expired and throws.
    /// </summary>
    private async Task RefreshAsync(DppPlatformConnection connection, CancellationToken cancellationToken)
    {
        // Without a refresh token the connection's status is left unchanged, and the caller is
        // told to reconnect.
        if (string.IsNullOrEmpty(connection.RefreshToken))
        {
            throw new InvalidOperationException($"{connection.Platform} token expired and no refresh token is stored; reconnect the platform");
        }

        var tokens = await _tokenExchange.RefreshTokenAsync(connection.Platform, connection.RefreshToken, cancellationToken);
        if (!tokens.Success || string.IsNullOrEmpty(tokens.AccessToken))
        {
            // The expired mark is saved before throwing, so it persists even though the caller
            // gets an exception.
            connection.MarkExpired(tokens.ErrorMessage);
            await _dbContext.SaveChangesAsync(cancellationToken);
            throw new InvalidOperationException(tokens.ErrorMessage ?? $"{connection.Platform} token refresh failed");
        }

        connection.RefreshAccessToken(tokens.AccessToken, tokens.ExpiresAt);
        // When the provider returns no refresh token, or the same one, the stored refresh token
        // stays in place.
        if (!string.IsNullOrEmpty(tokens.RefreshToken) && tokens.RefreshToken != connection.RefreshToken)
        {
            connection.UpdateRefreshToken(tokens.RefreshToken);
        }
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    private async Task RevokeAsync(DppPlatformConnection connection, CancellationToken cancellationToken)
    {
        var revokeUrl = _configuration[$"Dpp:{connection.Platform}:RevokeUrl"];
        var clientId = _configuration[$"Dpp:{connection.Platform}:ClientId"];
        var clientSecret = _configuration[$"Dpp:{connection.Platform}:ClientSecret"];
        // The platform is called only when the URL, access token, client id and secret are all
        // present; otherwise the connection is only disconnected locally.
        if (!string.IsNullOrEmpty(revokeUrl) && !string.IsNullOrEmpty(connection.AccessToken) &&
            !string.IsNullOrEmpty(clientId) && !string.IsNullOrEmpty(clientSecret))
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, revokeUrl)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = connection.AccessToken })
            };
            // The client id and secret are each escaped, joined with a colon and base64-encoded
            // into a Basic header.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{Uri.EscapeDataString(clientId)}:{Uri.EscapeDataString(clientSecret)}")));
            using var response = await _httpClientFactory.CreateClient().SendAsync(request, cancellationToken);
            // A rejected revocation is logged as a warning and does not stop the local disconnect.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("{Platform} revocation answered {Status}; disconnecting locally", connection.Platform, (int)response.StatusCode);
            }
        }

        connection.Disconnect();
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// ExpiresIn counts whole seconds until expiry, floored at zero: an expiry 90.7 seconds ahead
    /// gives 90, and a past expiry or no expiry gives 0.
    /// </summary>
    private static DppOAuthTokenResult ToResult(DppPlatformConnection connection) => new()
    {
        Success = true,
        AccessToken = connection.AccessToken,
        RefreshToken = connection.RefreshToken,
        ExpiresAt = connection.TokenExpiresAt,
        ExpiresIn = connection.TokenExpiresAt is { } expiresAt ? Math.Max(0, (int)(expiresAt - DateTime.UtcNow).TotalSeconds) : 0,
        TokenType = "Bearer",
        Scope = connection.Scopes,
        AccountId = connection.ExternalAccountId,
        AccountName = connection.ExternalAccountName
    };
}
