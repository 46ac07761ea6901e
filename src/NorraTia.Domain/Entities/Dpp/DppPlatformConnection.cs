/*
 * Holds one organization's link to an external platform: the account identity, OAuth tokens,
 * granted scopes, the last sync outcome and free-form JSON settings. Create starts a connection as
 * Disconnected. SetCredentials or RefreshAccessToken make it Connected, MarkExpired or MarkError
 * move it to a failure state, and Disconnect resets it. Every mutator stamps UpdatedAt with UTC
 * time, and the token and sync methods also set or clear LastSyncError, so the latest outcome sits
 * in a single field.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Represents a connection to an external digital platform
/// </summary>
public class DppPlatformConnection : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    public DppPlatform Platform { get; private set; }
    public ConnectionStatus Status { get; private set; } = ConnectionStatus.Disconnected;

    // Platform-specific identifiers
    public string? ExternalAccountId { get; private set; }
    public string? ExternalAccountName { get; private set; }
    public string? ProfilePictureUrl { get; private set; }

    // OAuth tokens
    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }
    public DateTime? TokenExpiresAt { get; private set; }

    // Permissions/scopes granted
    public string? Scopes { get; private set; }

    // Sync status
    public DateTime? LastSyncAt { get; private set; }
    public string? LastSyncError { get; private set; }

    // Platform-specific configuration (JSON)
    public string? Metadata { get; private set; }

    // Parameterless constructor for EF Core
    public DppPlatformConnection() { }

    public static DppPlatformConnection Create(Guid organizationId, DppPlatform platform)
    {
        return new DppPlatformConnection
        {
            OrganizationId = organizationId,
            Platform = platform,
            Status = ConnectionStatus.Disconnected,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Overwrites every identity field, so optional arguments that are left out clear any account
    /// id, name or picture stored earlier. The status becomes Connected and any earlier error is
    /// wiped.
    /// </summary>
    public void SetCredentials(
        string accessToken,
        string? refreshToken,
        DateTime? expiresAt,
        string? scopes,
        string? externalAccountId = null,
        string? externalAccountName = null,
        string? profilePictureUrl = null)
    {
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        TokenExpiresAt = expiresAt;
        Scopes = scopes;
        ExternalAccountId = externalAccountId;
        ExternalAccountName = externalAccountName;
        ProfilePictureUrl = profilePictureUrl;
        Status = ConnectionStatus.Connected;
        LastSyncError = null;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces only the access token and its expiry. The refresh token is kept and is changed
    /// separately through UpdateRefreshToken.
    /// </summary>
    public void RefreshAccessToken(string newAccessToken, DateTime? expiresAt)
    {
        AccessToken = newAccessToken;
        TokenExpiresAt = expiresAt;
        Status = ConnectionStatus.Connected;
        LastSyncError = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkExpired(string? errorMessage = null)
    {
        Status = ConnectionStatus.Expired;
        // Falls back to a generic message when the caller passes null, so a call without arguments
        // still records error text.
        LastSyncError = errorMessage ?? "Token expired and refresh failed";
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkError(string errorMessage)
    {
        Status = ConnectionStatus.Error;
        LastSyncError = errorMessage;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Disconnect()
    {
        // Clears the tokens and their expiry but keeps the account identity, the scopes and
        // LastSyncError.
        AccessToken = null;
        RefreshToken = null;
        TokenExpiresAt = null;
        Status = ConnectionStatus.Disconnected;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordSync()
    {
        LastSyncAt = DateTime.UtcNow;
        LastSyncError = null;
        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordSyncError(string errorMessage)
    {
        LastSyncAt = DateTime.UtcNow;
        LastSyncError = errorMessage;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetMetadata(string metadataJson)
    {
        Metadata = metadataJson;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns true when the expiry falls before now plus the window. For example, with the default
    /// 60 minutes, a token expiring in 45 minutes returns true, and so does one already past. A
    /// connection with no known expiry returns false.
    /// </summary>
    public bool IsTokenExpiringSoon(int withinMinutes = 60)
    {
        if (!TokenExpiresAt.HasValue) return false;
        return TokenExpiresAt.Value < DateTime.UtcNow.AddMinutes(withinMinutes);
    }

    public void UpdateRefreshToken(string newRefreshToken)
    {
        RefreshToken = newRefreshToken;
        UpdatedAt = DateTime.UtcNow;
    }
}
