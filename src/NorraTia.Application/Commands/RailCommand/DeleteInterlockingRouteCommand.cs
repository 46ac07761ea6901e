/*
 * Soft-deletes an interlocking route through its Delete method after confirming that the route's
 * parent interlocking belongs to the current tenant. It returns false without changes when there
 * is no tenant, when the route is missing or already deleted, or when the interlocking belongs to
 * another tenant or is deleted.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class DeleteInterlockingRouteCommand : ICommand<bool>
{
    public Guid RouteId { get; set; }
}

public class DeleteInterlockingRouteCommandHandler : ICommandHandler<DeleteInterlockingRouteCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public DeleteInterlockingRouteCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(DeleteInterlockingRouteCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId == null) return false;

        var route = await _context.InterlockingRoutes
            .FirstOrDefaultAsync(r => r.Id == command.RouteId && r.DeletedAt == null, cancellationToken);
        if (route == null) return false;

        // Verify tenant ownership via interlocking
        var interlocking = await _context.Interlockings
            .AnyAsync(i => i.Id == route.InterlockingId && i.OrganizationId == tenantId.Value && i.DeletedAt == null, cancellationToken);
        // The route query has no tenant condition, so ownership is taken from the parent
        // interlocking, which must also be live.
        if (!interlocking) return false;

        route.Delete();
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
