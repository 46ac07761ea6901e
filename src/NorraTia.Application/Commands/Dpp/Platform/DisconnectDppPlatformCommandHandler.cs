/*
 * Disconnects the current organization's connection for a given platform, found by platform type
 * rather than by ID. The flow matches the by-ID disconnect: query for a non-deleted match, call
 * Disconnect, save, and report "Connection not found" when nothing matches. Exceptions from the
 * query or the save are not caught.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Dpp.Platform;

public class DisconnectDppPlatformCommand : ICommand<DisconnectDppPlatformResult>
{
    public DppPlatform Platform { get; set; }
}

public class DisconnectDppPlatformResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class DisconnectDppPlatformCommandHandler : ICommandHandler<DisconnectDppPlatformCommand, DisconnectDppPlatformResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public DisconnectDppPlatformCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<DisconnectDppPlatformResult> HandleAsync(DisconnectDppPlatformCommand command, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.CurrentTenantId;

        // The query has no ordering. If several non-deleted connections existed for the same
        // organization and platform, only one would be disconnected, and which one is not
        // determined.
        var connection = await _context.DppPlatformConnections
            .FirstOrDefaultAsync(c =>
                c.OrganizationId == organizationId &&
                c.Platform == command.Platform &&
                c.DeletedAt == null,
                cancellationToken);

        if (connection == null)
            return new DisconnectDppPlatformResult { Success = false, ErrorMessage = "Connection not found" };

        connection.Disconnect();
        await _context.SaveChangesAsync(cancellationToken);

        return new DisconnectDppPlatformResult { Success = true };
    }
}
