using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// OAuth flow and platform connection management service.
/// </summary>
public partial interface IDppOAuthService
{
    /// <summary>
    /// Gets the OAuth authorization URL for initiating the consent flow.
    /// </summary>
    /// <param name="platform">Platform</param>
    /// <param name="organizationId">Organization initiating the connection</param>
    /// <param name="redirectUri">Callback redirect URI</param>
    /// <param name="state">State parameter for CSRF protection (optional)</param>
    /// <returns>Full OAuth authorization URL</returns>
    string GetAuthorizationUrl(DppPlatform platform, Guid organizationId, string redirectUri, string? state = null);

    /// <summary>
    /// Exchanges an OAuth authorization code for access and refresh tokens.
    /// </summary>
    /// <param name="platform">Platform</param>
    /// <param name="code">Authorization code from OAuth callback</param>
    /// <param name="organizationId">Organization ID to associate with the connection</param>
    /// <param name="redirectUri">Redirect URI used in the original authorization request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Created or updated platform connection</returns>
    Task<DppPlatformConnection> ExchangeCodeAsync(
        DppPlatform platform,
        string code,
        Guid organizationId,
        string redirectUri,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a valid access token for a connection.
    /// </summary>
    /// <param name="connectionId">Connection ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Valid access token</returns>
    Task<string> GetValidAccessTokenAsync(Guid connectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a valid access token for a platform and organization.
    /// </summary>
    /// <param name="platform">Platform</param>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Valid access token</returns>
    Task<string> GetValidAccessTokenAsync(DppPlatform platform, Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Forces a token refresh for a connection.
    /// </summary>
    /// <param name="connectionId">Connection ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task RefreshTokenAsync(Guid connectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes OAuth access and disconnects the platform connection.
    /// </summary>
    /// <param name="connectionId">Connection ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task RevokeTokenAsync(Guid connectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if an organization has an active connection for a platform.
    /// </summary>
    /// <param name="platform">Platform</param>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if connected and active</returns>
    Task<bool> IsConnectedAsync(DppPlatform platform, Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets all connections for an organization.
    /// </summary>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of connections</returns>
    Task<List<DppPlatformConnection>> GetConnectionsAsync(Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a connection by ID.
    /// </summary>
    /// <param name="connectionId">Connection ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Connection or null</returns>
    Task<DppPlatformConnection?> GetConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the connection for a platform and organization.
    /// </summary>
    /// <param name="platform">Platform</param>
    /// <param name="organizationId">Organization ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Connection or null</returns>
    Task<DppPlatformConnection?> GetConnectionAsync(DppPlatform platform, Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets connections with tokens expiring soon.
    /// </summary>
    /// <param name="withinHours">Hours to look ahead (default 24)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of connections expiring soon</returns>
    Task<List<DppPlatformConnection>> GetExpiringConnectionsAsync(int withinHours = 24, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates a connection is still active and working.
    /// </summary>
    /// <param name="connectionId">Connection ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Validation result</returns>
    Task<ConnectionValidationResult> ValidateConnectionAsync(Guid connectionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the Google developer token.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Google developer token</returns>
    Task<string?> GetGoogleDeveloperTokenAsync(CancellationToken cancellationToken = default);
}
