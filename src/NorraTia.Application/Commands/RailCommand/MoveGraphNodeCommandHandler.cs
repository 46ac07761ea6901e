/*
 * Moves one layout graph node, which must belong to the current tenant and not be soft-deleted, to
 * a new X/Y while keeping its Z. It then recomputes the stored length of every live edge that
 * touches the node. Neighbour nodes are loaded in one query so that both ends of each edge can be
 * resolved. One SaveChanges call at the end commits the node and its edges together.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Topology;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class MoveGraphNodeCommandHandler : ICommandHandler<MoveGraphNodeCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public MoveGraphNodeCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(MoveGraphNodeCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        var node = await _context.LayoutGraphNodes
            .FirstOrDefaultAsync(n => n.Id == command.NodeId && n.OrganizationId == tenantId && n.DeletedAt == null, cancellationToken);

        // An unknown node, one owned by another tenant or a soft-deleted one all give false, and
        // nothing is saved.
        if (node == null) return false;

        // Update position
        node.SetWorldPosition(command.NewWorldX, command.NewWorldY, node.WorldZ);

        // Update lengths of connected edges.
        var connectedEdges = await _context.LayoutGraphEdges
            .Where(e => (e.SourceNodeId == command.NodeId || e.TargetNodeId == command.NodeId) && e.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // With no edges attached there is nothing to recompute, so the neighbour query is skipped.
        if (connectedEdges.Count > 0)
        {
            // A self-loop edge, whose ends are both the moved node, adds no id here.
            var connectedNodeIds = connectedEdges
                .SelectMany(e => new[] { e.SourceNodeId, e.TargetNodeId })
                .Where(id => id != command.NodeId)
                .Distinct()
                .ToList();

            // Loads all neighbours in one round trip, keyed by Id, so the loop below can look them
            // up without further queries.
            var neighbours = await _context.LayoutGraphNodes
                .Where(n => connectedNodeIds.Contains(n.Id) && n.DeletedAt == null)
                .ToDictionaryAsync(n => n.Id, cancellationToken);

            foreach (var edge in connectedEdges)
            {
                // An endpoint that is the moved node takes the command's new coordinates, and any
                // other endpoint takes its neighbour's current position.
                var sX = edge.SourceNodeId == command.NodeId ? command.NewWorldX : (neighbours.GetValueOrDefault(edge.SourceNodeId)?.WorldX ?? 0);
                var sY = edge.SourceNodeId == command.NodeId ? command.NewWorldY : (neighbours.GetValueOrDefault(edge.SourceNodeId)?.WorldY ?? 0);
                var tX = edge.TargetNodeId == command.NodeId ? command.NewWorldX : (neighbours.GetValueOrDefault(edge.TargetNodeId)?.WorldX ?? 0);
                var tY = edge.TargetNodeId == command.NodeId ? command.NewWorldY : (neighbours.GetValueOrDefault(edge.TargetNodeId)?.WorldY ?? 0);

                double newLengthMm;
                // Only an exact "Arc" with a positive radius and angle takes the arc formula; a
                // null radius or angle fails the comparison and falls back to the endpoint
                // distance. Arc length does not depend on the endpoints, so moving the node leaves
                // such an edge's length unchanged.
                if (edge.GeometryType == "Arc" && edge.RadiusMm > 0 && edge.ArcAngleDeg > 0)
                {
                    newLengthMm = TrackGeometry.ArcLength((double)edge.RadiusMm.Value, (double)edge.ArcAngleDeg.Value);
                }
                else
                {
                    newLengthMm = TrackGeometry.Distance(sX, sY, tX, tY);
                }

                // The length is stored as whole millimetres, so 499.6 becomes 500. Math.Round
                // rounds exact halves to even, so 2.5 becomes 2.
                edge.SetLengthMm((int)Math.Round(newLengthMm));
            }
        }

        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
