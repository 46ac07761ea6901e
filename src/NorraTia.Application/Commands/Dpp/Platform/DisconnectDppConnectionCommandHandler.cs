/*
 * Disconnects one platform connection chosen by its ID, limited to the current organization.
 * HandleAsync loads the matching non-deleted connection, calls its Disconnect method and saves. An
 * ID that belongs to another organization or to a soft-deleted row returns the same "Connection
 * not found" result as an unknown ID.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Dpp.Platform;

/// <summary>
/// Command to disconnect a specific DPP platform connection by ID.
/// </summary>
public class DisconnectDppConnectionCommand : ICommand<DisconnectDppConnectionResult>
{
    public Guid ConnectionId { get; set; }
}

public class DisconnectDppConnectionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Unlike the connect handler, this handler neither logs nor catches exceptions, so failures from
/// the query or the save reach the caller.
/// </summary>
public class DisconnectDppConnectionCommandHandler : ICommandHandler<DisconnectDppConnectionCommand, DisconnectDppConnectionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public DisconnectDppConnectionCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<DisconnectDppConnectionResult> HandleAsync(
        DisconnectDppConnectionCommand command, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.CurrentTenantId;

        var connection = await _context.DppPlatformConnections
            .FirstOrDefaultAsync(c => c.Id == command.ConnectionId && c.OrganizationId == organizationId && c.DeletedAt == null, cancellationToken);

        // Nothing is written when no connection matches.
        if (connection == null)
            return new DisconnectDppConnectionResult { Success = false, ErrorMessage = "Connection not found" };

        connection.Disconnect();
        await _context.SaveChangesAsync(cancellationToken);

        return new DisconnectDppConnectionResult { Success = true };
    }
}
