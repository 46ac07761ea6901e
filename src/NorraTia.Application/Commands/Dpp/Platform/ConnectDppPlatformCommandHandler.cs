/*
 * Connects a platform account to the current organization, keeping one non-deleted
 * DppPlatformConnection per organization and platform. HandleAsync resolves the tenant and looks
 * for an existing connection for that platform. It then either overwrites that connection's
 * credentials in place or creates and adds a new one, and commits either case with a single
 * SaveChangesAsync. Every failure, whether a missing tenant or any thrown exception, comes back
 * through the result's Success and ErrorMessage rather than as an exception.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Dpp.Platform;

/// <summary>
/// Handler for ConnectDppPlatformCommand
/// </summary>
public class ConnectDppPlatformCommandHandler : ICommandHandler<ConnectDppPlatformCommand, ConnectDppPlatformResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ConnectDppPlatformCommandHandler> _logger;

    public ConnectDppPlatformCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ConnectDppPlatformCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ConnectDppPlatformResult> HandleAsync(
        ConnectDppPlatformCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Get current tenant/organization
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant nothing is queried or written, and the caller gets a failure result
            // instead of an exception.
            if (!tenantId.HasValue)
            {
                return new ConnectDppPlatformResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            _logger.LogInformation(
                "Connecting {Platform} for organization {OrganizationId}",
                command.Platform, tenantId.Value);

            // Check if connection already exists
            var existingConnection = await _context.DppPlatformConnections
                .FirstOrDefaultAsync(c =>
                    c.OrganizationId == tenantId.Value &&
                    c.Platform == command.Platform &&
                    c.DeletedAt == null,
                    cancellationToken);

            // Scopes are stored as one comma-joined string, so ["read", "write"] becomes
            // "read,write"; an empty list stores null rather than an empty string.
            var scopes = command.Scopes.Count > 0 ? string.Join(",", command.Scopes) : null;

            DppPlatformConnection connection;

            // The lookup skips soft-deleted rows (DeletedAt set), so a deleted connection for this
            // platform is never revived; a fresh connection is created beside it instead.
            if (existingConnection != null)
            {
                // Update existing connection
                connection = existingConnection;
                // A missing access token is passed as an empty string, while the other credential
                // fields go through unchanged, including any nulls.
                connection.SetCredentials(
                    command.AccessToken ?? string.Empty,
                    command.RefreshToken,
                    command.TokenExpiresAt,
                    scopes,
                    command.ExternalAccountId,
                    command.AccountName,
                    command.ProfilePictureUrl);

                _logger.LogInformation(
                    "Updated existing {Platform} connection {ConnectionId}",
                    command.Platform, connection.Id);
            }
            else
            {
                // Create new connection
                connection = DppPlatformConnection.Create(tenantId.Value, command.Platform);
                connection.SetCredentials(
                    command.AccessToken ?? string.Empty,
                    command.RefreshToken,
                    command.TokenExpiresAt,
                    scopes,
                    command.ExternalAccountId,
                    command.AccountName,
                    command.ProfilePictureUrl);

                // Only the new entity needs AddAsync; the existing one was loaded through the same
                // context, so the single save below persists either branch.
                await _context.DppPlatformConnections.AddAsync(connection, cancellationToken);

                _logger.LogInformation(
                    "Created new {Platform} connection for organization {OrganizationId}",
                    command.Platform, tenantId.Value);
            }

            await _context.SaveChangesAsync(cancellationToken);

            // AccountName and Status are read from the entity rather than the command, and Status
            // is the enum value's name as text.
            return new ConnectDppPlatformResult
            {
                Success = true,
                ConnectionId = connection.Id,
                Platform = command.Platform,
                AccountName = connection.ExternalAccountName,
                Status = connection.Status.ToString()
            };
        }
        catch (Exception ex)
        {
            // This catch covers the query, the credential update and the save; exception details
            // go only to the log, and the caller sees a generic message.
            _logger.LogError(ex, "Error connecting {Platform}", command.Platform);
            return new ConnectDppPlatformResult
            {
                Success = false,
                ErrorMessage = "An error occurred while connecting the platform"
            };
        }
    }
}
