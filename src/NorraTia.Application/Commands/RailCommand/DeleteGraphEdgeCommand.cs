/*
 * Soft-deletes one layout graph edge of the current tenant by setting DeletedAt. It returns false
 * when the edge is absent, belongs to another organization or is already deleted, and true once
 * the change is saved.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class DeleteGraphEdgeCommand : ICommand<bool>
{
    public Guid EdgeId { get; set; }
}

public class DeleteGraphEdgeCommandHandler : ICommandHandler<DeleteGraphEdgeCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public DeleteGraphEdgeCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(DeleteGraphEdgeCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        var edge = await _context.LayoutGraphEdges
            .FirstOrDefaultAsync(e => e.Id == command.EdgeId && e.OrganizationId == tenantId && e.DeletedAt == null, cancellationToken);

        if (edge is null)
            return false;

        // The row is kept; only the timestamp marks it as deleted.
        edge.DeletedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
