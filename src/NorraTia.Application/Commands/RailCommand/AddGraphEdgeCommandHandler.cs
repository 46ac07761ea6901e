/*
 * Adds a track edge between two existing nodes of one layout in the current tenant and returns its
 * id. Both node lookups run first and throw before anything is added. The edge length in
 * millimetres comes from the radius and angle for "Arc" edges, or from the node positions for
 * "Straight" edges. Optional arc, grade and geometry JSON values are then set on the new entity,
 * and one save persists it.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Topology;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class AddGraphEdgeCommandHandler : ICommandHandler<AddGraphEdgeCommand, Guid>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public AddGraphEdgeCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Guid> HandleAsync(AddGraphEdgeCommand command, CancellationToken cancellationToken = default)
    {
        // The tenant id filters both node lookups and is also stamped on the new edge as its
        // organization.
        var tenantId = _tenantService.GetCurrentTenantId();

        // Both endpoints must be nodes of this layout within the current tenant
        var source = await _context.LayoutGraphNodes
            .FirstOrDefaultAsync(n => n.Id == command.SourceNodeId
                && n.LayoutId == command.LayoutId
                && n.OrganizationId == tenantId, cancellationToken)
            ?? throw new InvalidOperationException("Source node not found.");

        // Uses the same layout and tenant filter as the source lookup; a node id from another
        // layout or tenant counts as not found.
        var target = await _context.LayoutGraphNodes
            .FirstOrDefaultAsync(n => n.Id == command.TargetNodeId
                && n.LayoutId == command.LayoutId
                && n.OrganizationId == tenantId, cancellationToken)
            ?? throw new InvalidOperationException("Target node not found.");

        // Auto-calc arc length for curved edges
        int? lengthMm = null;
        // The match ignores case, so "arc" and "ARC" also take this branch; an arc missing either
        // radius or angle keeps a null length, as does any other geometry type.
        if (string.Equals(command.GeometryType, "Arc", StringComparison.OrdinalIgnoreCase)
            && command.RadiusMm.HasValue && command.ArcAngleDeg.HasValue)
        {
            var arcLen = TrackGeometry.ArcLength((double)command.RadiusMm.Value, (double)command.ArcAngleDeg.Value);
            // Math.Round rounds midpoints to even by default, so 1570.5 becomes 1570 and 1571.5
            // becomes 1572 before the cast to int.
            lengthMm = (int)Math.Round(arcLen);
        }
        else if (string.Equals(command.GeometryType, "Straight", StringComparison.OrdinalIgnoreCase))
        {
            // Only the X and Y world coordinates are passed, so a height difference between the
            // nodes (WorldZ) does not add to the length.
            var dist = TrackGeometry.Distance(source.WorldX, source.WorldY, target.WorldX, target.WorldY);
            lengthMm = (int)Math.Round(dist);
        }

        var edge = LayoutGraphEdge.Create(
            command.LayoutId,
            tenantId,
            command.SourceNodeId,
            command.TargetNodeId,
            command.GeometryType,
            command.TrackClass,
            lengthMm,
            command.MaxSpeedMph);

        // Arc geometry is stored whenever both values are present, even if GeometryType is not
        // "Arc".
        if (command.RadiusMm.HasValue && command.ArcAngleDeg.HasValue)
            edge.SetArcGeometry(command.RadiusMm.Value, command.ArcAngleDeg.Value);
        if (command.GradePct.HasValue)
            edge.SetGrade(command.GradePct.Value);
        if (command.GeometryJson is not null)
            edge.SetGeometryJson(command.GeometryJson);

        _context.LayoutGraphEdges.Add(edge);
        // The returned id is read after the save completes.
        await _context.SaveChangesAsync(cancellationToken);

        return edge.Id;
    }
}
