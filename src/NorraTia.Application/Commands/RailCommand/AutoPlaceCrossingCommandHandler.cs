/*
 * Splits an existing edge at a given world point by inserting a Crossing node. The original edge
 * is soft-deleted, the crossing node is added and saved, and then two edges, source to crossing
 * and crossing to target, are added and saved. The new edges copy geometry type, track class and
 * max speed from the original. The handler returns the crossing node id.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Topology;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// The crossing coordinates are world X and Y; the new node is always placed at Z = 0.
/// </summary>
public class AutoPlaceCrossingCommand : ICommand<Guid>
{
    public Guid LayoutId { get; set; }
    public Guid ExistingEdgeId { get; set; }
    public double CrossingX { get; set; }
    public double CrossingY { get; set; }
}

public class AutoPlaceCrossingCommandHandler : ICommandHandler<AutoPlaceCrossingCommand, Guid>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public AutoPlaceCrossingCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Guid> HandleAsync(AutoPlaceCrossingCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        // Load the existing edge and its endpoint nodes
        var edge = await _context.LayoutGraphEdges
            .FirstOrDefaultAsync(e => e.Id == command.ExistingEdgeId
                && e.LayoutId == command.LayoutId
                && e.OrganizationId == tenantId
                && e.DeletedAt == null, cancellationToken)
            ?? throw new InvalidOperationException("Edge not found.");

        // The endpoints come from the ids stored on the edge; a soft-deleted endpoint makes the
        // handler throw before any change is made.
        var source = await _context.LayoutGraphNodes
            .FirstOrDefaultAsync(n => n.Id == edge.SourceNodeId && n.DeletedAt == null, cancellationToken)
            ?? throw new InvalidOperationException("Source node not found.");

        var target = await _context.LayoutGraphNodes
            .FirstOrDefaultAsync(n => n.Id == edge.TargetNodeId && n.DeletedAt == null, cancellationToken)
            ?? throw new InvalidOperationException("Target node not found.");

        // Soft-delete the original edge
        edge.DeletedAt = DateTime.UtcNow;

        // Create crossing node
        var crossing = LayoutGraphNode.Create(
            command.LayoutId,
            tenantId,
            "Crossing",
            GraphNodeType.Crossing,
            0, 0,
            command.CrossingX,
            command.CrossingY,
            0);

        _context.LayoutGraphNodes.Add(crossing);
        // The first of two saves commits the soft-delete and the new node before the replacement
        // edges exist; the second save adds the edges.
        await _context.SaveChangesAsync(cancellationToken);

        // Create two new edges: source->crossing and crossing->target
        var dist1 = (int)Math.Round(TrackGeometry.Distance(source.WorldX, source.WorldY, command.CrossingX, command.CrossingY));
        // Both lengths are straight-line distances between positions, even when the original edge
        // was an arc, because only X and Y coordinates are used.
        var dist2 = (int)Math.Round(TrackGeometry.Distance(command.CrossingX, command.CrossingY, target.WorldX, target.WorldY));

        // A rounded length of zero is stored as null; for example, a crossing placed exactly on
        // the source node gives dist1 = 0, so edge1 has no length.
        var edge1 = LayoutGraphEdge.Create(
            command.LayoutId, tenantId,
            source.Id, crossing.Id,
            edge.GeometryType, edge.TrackClass,
            lengthMm: dist1 > 0 ? dist1 : null,
            maxSpeedMph: edge.MaxSpeedMph);

        var edge2 = LayoutGraphEdge.Create(
            command.LayoutId, tenantId,
            crossing.Id, target.Id,
            edge.GeometryType, edge.TrackClass,
            lengthMm: dist2 > 0 ? dist2 : null,
            maxSpeedMph: edge.MaxSpeedMph);

        _context.LayoutGraphEdges.Add(edge1);
        _context.LayoutGraphEdges.Add(edge2);

        await _context.SaveChangesAsync(cancellationToken);

        return crossing.Id;
    }
}
