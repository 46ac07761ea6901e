/*
 * Refreshes the stored OAuth access token of the current tenant's connection to one platform. The
 * handler finds the non-deleted connection and checks it holds a refresh token. It asks
 * IDppOAuthTokenRefresher for new tokens, writes them onto the connection and saves. Lookup and
 * refresher failures return a result with Success false. There is no try/catch here, so exceptions
 * from the refresher or the save reach the caller.
 */
namespace NorraTia.Application.Commands.Dpp.Platform;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.SharedKernel;

/// <summary>
/// Handler for RefreshDppPlatformTokenCommand.
/// Refreshes OAuth tokens for a connected DPP platform.
/// </summary>
public class RefreshDppPlatformTokenCommandHandler : ICommandHandler<RefreshDppPlatformTokenCommand, RefreshDppPlatformTokenResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    /// <summary>
    /// Performs the platform-specific token exchange; this handler only stores what it returns.
    /// </summary>
    private readonly IDppOAuthTokenRefresher _tokenRefresher;
    private readonly ILogger<RefreshDppPlatformTokenCommandHandler> _logger;

    public RefreshDppPlatformTokenCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IDppOAuthTokenRefresher tokenRefresher,
        ILogger<RefreshDppPlatformTokenCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _tokenRefresher = tokenRefresher;
        _logger = logger;
    }

    public async Task<RefreshDppPlatformTokenResult> HandleAsync(
        RefreshDppPlatformTokenCommand command,
        CancellationToken cancellationToken = default)
    {
        // The tenant id is used directly in the query filter below.
        var organizationId = _tenantService.CurrentTenantId;

        // Takes the first non-deleted connection for this tenant and platform; deleted connections
        // are never refreshed.
        var connection = await _context.DppPlatformConnections
            .FirstOrDefaultAsync(
                c => c.OrganizationId == organizationId &&
                     c.Platform == command.Platform &&
                     c.DeletedAt == null,
                cancellationToken);

        if (connection is null)
        {
            return new RefreshDppPlatformTokenResult
            {
                Success = false,
                ErrorMessage = "Connection not found"
            };
        }

        // A connection with a null or empty refresh token fails here without calling the
        // refresher.
        if (string.IsNullOrEmpty(connection.RefreshToken))
        {
            return new RefreshDppPlatformTokenResult
            {
                Success = false,
                ErrorMessage = "No refresh token available for this connection"
            };
        }

        // Refresh the token using the platform-specific implementation
        var refreshResult = await _tokenRefresher.RefreshTokenAsync(
            command.Platform, connection.RefreshToken, cancellationToken);

        if (!refreshResult.Success)
        {
            _logger.LogWarning(
                "Failed to refresh token for {Platform}: {Error}",
                command.Platform, refreshResult.ErrorMessage);

            return new RefreshDppPlatformTokenResult
            {
                Success = false,
                ErrorMessage = refreshResult.ErrorMessage ?? "Token refresh failed"
            };
        }

        // When the platform gives no expiry, one hour from now in UTC is assumed; a refresh at
        // 10:00 UTC is then stored as expiring at 11:00 UTC.
        var expiresAt = refreshResult.ExpiresAt ?? DateTime.UtcNow.AddHours(1);

        // A null access token from a successful refresh is stored as an empty string.
        connection.RefreshAccessToken(
            refreshResult.AccessToken ?? string.Empty,
            expiresAt);

        // Update refresh token if a new one was provided
        if (!string.IsNullOrEmpty(refreshResult.RefreshToken) &&
            refreshResult.RefreshToken != connection.RefreshToken)
        {
            // The refresh token is replaced only when a non-empty, different one came back;
            // otherwise the old one is kept for the next refresh.
            connection.UpdateRefreshToken(refreshResult.RefreshToken);
        }

        // The new access token, expiry and any new refresh token are all persisted in this one
        // save.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Successfully refreshed token for {Platform}, expires at {ExpiresAt}",
            command.Platform, expiresAt);

        return new RefreshDppPlatformTokenResult
        {
            Success = true,
            NewExpiresAt = expiresAt
        };
    }
}
