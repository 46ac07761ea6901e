using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces.Dpp;

/// <summary>
/// Service for validating platform connections and credentials.
/// </summary>
public interface IDppPlatformValidator
{
    /// <summary>
    /// Validate a platform connection by testing the API credentials.
    /// </summary>
    Task<ConnectionValidationResult> ValidateConnectionAsync(
        Guid organizationId,
        DppPlatform platform,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get platform-specific requirements (developer access, app review, etc.)
    /// </summary>
    PlatformRequirements GetRequirements(DppPlatform platform);

    /// <summary>
    /// Check what level of access we have for a platform.
    /// </summary>
    Task<PlatformValidationResult> CheckAccessLevelAsync(
        Guid organizationId,
        DppPlatform platform,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all platform validation results for an organization.
    /// </summary>
    Task<List<PlatformValidationResult>> ValidateAllAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Service for OAuth 2.0 token management.
/// </summary>
public partial interface IDppOAuthService
{
    /// <summary>
    /// Exchange authorization code for access token.
    /// </summary>
    Task<DppOAuthTokenResult> ExchangeCodeAsync(
        Guid organizationId,
        DppPlatform platform,
        string code,
        string redirectUri,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Refresh expired access token.
    /// </summary>
    Task<DppOAuthTokenResult?> RefreshTokenAsync(
        Guid organizationId,
        DppPlatform platform,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get current token for a platform (refreshing if needed).
    /// </summary>
    Task<string?> GetAccessTokenAsync(
        Guid organizationId,
        DppPlatform platform,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Revoke OAuth tokens for a platform.
    /// </summary>
    Task RevokeTokensAsync(
        Guid organizationId,
        DppPlatform platform,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Result of OAuth token operation.
/// </summary>
public class DppOAuthTokenResult
{
    /// <summary>
    /// Whether the operation succeeded.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Access token for API calls.
    /// </summary>
    public string? AccessToken { get; set; }

    /// <summary>
    /// Refresh token for obtaining new access tokens.
    /// </summary>
    public string? RefreshToken { get; set; }

    /// <summary>
    /// How long until access token expires (in seconds).
    /// </summary>
    public int ExpiresIn { get; set; }

    /// <summary>
    /// Absolute expiration time.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// Token type (typically "Bearer").
    /// </summary>
    public string? TokenType { get; set; }

    /// <summary>
    /// Scopes granted by user.
    /// </summary>
    public string? Scope { get; set; }

    /// <summary>
    /// Error message if failed.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Error code from OAuth provider.
    /// </summary>
    public string? ErrorCode { get; set; }

    /// <summary>
    /// User ID from the platform.
    /// </summary>
    public string? AccountId { get; set; }

    /// <summary>
    /// Username/handle on the platform.
    /// </summary>
    public string? AccountName { get; set; }

    /// <summary>
    /// User info from the platform.
    /// </summary>
    public PlatformUserInfo? UserInfo { get; set; }
}

/// <summary>
/// Result of connection validation.
/// </summary>
public class ConnectionValidationResult
{
    /// <summary>
    /// Whether the connection is valid.
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// Error message if invalid.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Account name from the platform.
    /// </summary>
    public string? AccountName { get; set; }

    /// <summary>
    /// Account ID from the platform.
    /// </summary>
    public string? AccountId { get; set; }

    /// <summary>
    /// Token expiration time.
    /// </summary>
    public DateTime? TokenExpiresAt { get; set; }

    /// <summary>
    /// Scopes/permissions granted.
    /// </summary>
    public List<string> GrantedScopes { get; set; } = new();
}

/// <summary>
/// Platform-specific setup requirements.
/// </summary>
public class PlatformRequirements
{
    /// <summary>
    /// Platform this applies to.
    /// </summary>
    public DppPlatform Platform { get; set; }

    /// <summary>
    /// Display name of the platform.
    /// </summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Description of what the platform provides.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Whether this platform requires a developer approval process.
    /// </summary>
    public bool RequiresDeveloperToken { get; set; }

    /// <summary>
    /// Whether a special bearer token is needed (beyond OAuth tokens).
    /// </summary>
    public bool RequiresBearerToken { get; set; }

    /// <summary>
    /// Whether this platform requires partner approval.
    /// </summary>
    public bool RequiresPartnerApproval { get; set; }

    /// <summary>
    /// Minimum subscription tier needed: Starter, Pro, or Enterprise.
    /// </summary>
    public string MinimumTier { get; set; } = "Pro";

    /// <summary>
    /// Whether OAuth Client ID is required.
    /// </summary>
    public bool RequiresClientId { get; set; } = true;

    /// <summary>
    /// Whether OAuth Client Secret is required.
    /// </summary>
    public bool RequiresClientSecret { get; set; } = true;

    /// <summary>
    /// Scopes needed for basic functionality.
    /// </summary>
    public string[] RequiredScopes { get; set; } = [];

    /// <summary>
    /// URL to platform's setup/documentation guide.
    /// </summary>
    public string SetupInstructionsUrl { get; set; } = string.Empty;

    /// <summary>
    /// Callback path for OAuth redirect.
    /// </summary>
    public string CallbackPath { get; set; } = string.Empty;

    /// <summary>
    /// Cost per month if applicable (as decimal).
    /// </summary>
    public decimal? MonthlyCost { get; set; }
}

/// <summary>
/// Result of platform access level validation.
/// </summary>
public class PlatformValidationResult
{
    /// <summary>
    /// Platform validated.
    /// </summary>
    public DppPlatform Platform { get; init; }

    /// <summary>
    /// Whether we have valid access.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Current access level (e.g., "Basic", "Standard", "Elevated").
    /// </summary>
    public string? AccessLevel { get; init; }

    /// <summary>
    /// Review status if app review is pending.
    /// </summary>
    public string? ReviewStatus { get; init; }

    /// <summary>
    /// What permissions are missing.
    /// </summary>
    public List<string> MissingPermissions { get; init; } = new();

    /// <summary>
    /// Warnings or limitations.
    /// </summary>
    public List<string> Warnings { get; init; } = new();

    /// <summary>
    /// When validation was last performed.
    /// </summary>
    public DateTime? ValidatedAt { get; init; }
}
