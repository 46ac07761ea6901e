/*
 * Soft-deletes a graph node of the current tenant along with every live edge that starts or ends
 * at it, writing all of them in one SaveChangesAsync. It returns false without changes when the
 * node is absent, belongs to another organization or is already deleted.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class DeleteGraphNodeCommand : ICommand<bool>
{
    public Guid NodeId { get; set; }
}

public class DeleteGraphNodeCommandHandler : ICommandHandler<DeleteGraphNodeCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public DeleteGraphNodeCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(DeleteGraphNodeCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        var node = await _context.LayoutGraphNodes
            .FirstOrDefaultAsync(n => n.Id == command.NodeId && n.OrganizationId == tenantId && n.DeletedAt == null, cancellationToken);

        if (node is null)
            return false;

        // The node is only marked here; the edges found below are saved with it in the same call.
        node.DeletedAt = DateTime.UtcNow;

        // Also soft-delete connected edges
        var connectedEdges = await _context.LayoutGraphEdges
            .Where(e => (e.SourceNodeId == command.NodeId || e.TargetNodeId == command.NodeId) && e.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Edges are matched by either endpoint, so edges leaving and entering the node are both
        // marked, while edges already deleted keep their earlier timestamp.
        foreach (var edge in connectedEdges)
            edge.DeletedAt = DateTime.UtcNow;

        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
