/*
 * Renews the access token of one platform connection and records the outcome on the entity.
 * HandleAsync loads the connection by ID within the current organization, requires a stored
 * refresh token, and passes the platform and refresh token to IDppOAuthTokenRefresher. On failure,
 * the connection is marked expired and saved before a failure result is returned. On success, the
 * new access token, expiry and any rotated refresh token are saved together. A second command and
 * result type select a platform instead of a connection.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Dpp.Platform;

#region Refresh Token Command

/// <summary>
/// Command to refresh OAuth tokens for a DPP platform connection.
/// </summary>
public class RefreshDppConnectionTokenCommand : ICommand<RefreshDppConnectionTokenResult>
{
    /// <summary>
    /// The connection ID to refresh tokens for.
    /// </summary>
    public Guid ConnectionId { get; set; }
}

public class RefreshDppConnectionTokenResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime? NewExpiresAt { get; set; }
}

public class RefreshDppConnectionTokenCommandHandler : ICommandHandler<RefreshDppConnectionTokenCommand, RefreshDppConnectionTokenResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IDppOAuthTokenRefresher _tokenRefresher;
    private readonly ILogger<RefreshDppConnectionTokenCommandHandler> _logger;

    public RefreshDppConnectionTokenCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IDppOAuthTokenRefresher tokenRefresher,
        ILogger<RefreshDppConnectionTokenCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _tokenRefresher = tokenRefresher;
        _logger = logger;
    }

    public async Task<RefreshDppConnectionTokenResult> HandleAsync(
        RefreshDppConnectionTokenCommand command,
        CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.CurrentTenantId;

        // Fetch the connection by ID, scoped to the current organization
        var connection = await _context.DppPlatformConnections
            .FirstOrDefaultAsync(c =>
                c.Id == command.ConnectionId &&
                c.OrganizationId == organizationId &&
                c.DeletedAt == null,
                cancellationToken);

        if (connection == null)
        {
            return new RefreshDppConnectionTokenResult
            {
                Success = false,
                ErrorMessage = "Connection not found"
            };
        }

        // Returns before contacting the platform, leaving the connection unchanged, when the
        // stored refresh token is null or empty.
        if (string.IsNullOrEmpty(connection.RefreshToken))
        {
            return new RefreshDppConnectionTokenResult
            {
                Success = false,
                ErrorMessage = "No refresh token available for this connection"
            };
        }

        // Call the appropriate platform token refresh endpoint
        var refreshResult = await _tokenRefresher.RefreshTokenAsync(
            connection.Platform, connection.RefreshToken, cancellationToken);

        // A failed refresh still writes to the database: MarkExpired records the refresher's error
        // message, so the stored connection reflects the failure even though the caller only sees
        // Success = false.
        if (!refreshResult.Success)
        {
            _logger.LogWarning(
                "Failed to refresh token for connection {ConnectionId} ({Platform}): {Error}",
                command.ConnectionId, connection.Platform, refreshResult.ErrorMessage);

            // Mark connection as expired on refresh failure
            connection.MarkExpired(refreshResult.ErrorMessage);
            await _context.SaveChangesAsync(cancellationToken);

            // When the refresher supplies no message, MarkExpired and the log both receive null,
            // and only the returned result falls back to "Token refresh failed".
            return new RefreshDppConnectionTokenResult
            {
                Success = false,
                ErrorMessage = refreshResult.ErrorMessage ?? "Token refresh failed"
            };
        }

        // Update connection with the new tokens
        var newExpiresAt = refreshResult.ExpiresAt ?? DateTime.UtcNow.AddHours(1);
        // If the platform omits an expiry, one hour from now (UTC) is assumed, so a refresh at
        // 09:15 UTC without ExpiresAt stores 10:15 UTC. A null access token is stored as an empty
        // string.
        connection.RefreshAccessToken(refreshResult.AccessToken ?? string.Empty, newExpiresAt);

        // Update refresh token if the platform provided a new one (some platforms rotate refresh tokens)
        if (!string.IsNullOrEmpty(refreshResult.RefreshToken) && refreshResult.RefreshToken != connection.RefreshToken)
        {
            // Only a non-empty token that differs from the stored one replaces it; a null, empty
            // or repeated token keeps the existing refresh token.
            connection.UpdateRefreshToken(refreshResult.RefreshToken);
        }

        // One save commits the access token, expiry and any new refresh token together. Exceptions
        // from the refresher or this save are not caught here and reach the caller.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Successfully refreshed token for connection {ConnectionId} ({Platform}), expires at {ExpiresAt}",
            command.ConnectionId, connection.Platform, newExpiresAt);

        // NewExpiresAt is the same value stored on the connection, including the assumed one-hour
        // default.
        return new RefreshDppConnectionTokenResult
        {
            Success = true,
            NewExpiresAt = newExpiresAt
        };
    }
}

#endregion

#region Refresh Token By Platform Command

/// <summary>
/// Command to refresh OAuth tokens for a DPP platform by platform type.
/// </summary>
public class RefreshDppPlatformTokenCommand : ICommand<RefreshDppPlatformTokenResult>
{
    /// <summary>
    /// The platform to refresh tokens for.
    /// </summary>
    public DppPlatform Platform { get; set; }
}

/// <summary>
/// Carries a success flag, an optional new expiry and an optional error message, the same shape as
/// the by-connection refresh result.
/// </summary>
public class RefreshDppPlatformTokenResult
{
    public bool Success { get; set; }
    public DateTime? NewExpiresAt { get; set; }
    public string? ErrorMessage { get; set; }
}

#endregion
