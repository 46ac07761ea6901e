using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Interface for platform-specific OAuth and connection handling.
/// Each platform connector implements this interface to encapsulate platform-specific authentication logic.
/// </summary>
public interface IDppPlatformConnector
{
    /// <summary>
    /// Gets the platform this connector handles.
    /// </summary>
    DppPlatform Platform { get; }

    /// <summary>
    /// Gets the display name for this platform.
    /// </summary>
    string DisplayName { get; }

    /// <summary>
    /// Gets whether this platform is currently enabled.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Builds the OAuth authorization URL for this platform.
    /// User should be redirected to this URL to begin authentication.
    /// </summary>
    /// <param name="redirectUri">Where to redirect after auth</param>
    /// <param name="state">CSRF protection token (must be validated on return)</param>
    /// <returns>Full authorization URL</returns>
    string GetAuthorizationUrl(string redirectUri, string state);

    /// <summary>
    /// Exchanges an authorization code for access and refresh tokens.
    /// Called after user completes OAuth flow and is redirected back.
    /// </summary>
    /// <param name="code">Authorization code from provider</param>
    /// <param name="redirectUri">Must match original redirect URI</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Token result</returns>
    Task<DppOAuthTokenResult> ExchangeCodeForTokensAsync(
        string code, 
        string redirectUri, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes an expired access token using the refresh token.
    /// </summary>
    /// <param name="refreshToken">Current refresh token</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>New token result</returns>
    Task<DppOAuthTokenResult> RefreshTokenAsync(
        string refreshToken, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Tests if the current access token is valid and working.
    /// </summary>
    /// <param name="accessToken">Access token to test</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Test result</returns>
    Task<ConnectionTestResult> TestConnectionAsync(
        string accessToken, 
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Revokes access for this connection.
    /// </summary>
    /// <param name="accessToken">Access token to revoke</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if successfully revoked</returns>
    Task<bool> RevokeAccessAsync(string accessToken, CancellationToken cancellationToken = default);
}
