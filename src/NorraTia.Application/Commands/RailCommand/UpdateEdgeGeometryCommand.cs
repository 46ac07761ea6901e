using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Topology;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>Updates only the geometry fields of a layout graph edge and recomputes LengthMm from geometry.</summary>
public class UpdateEdgeGeometryCommand : ICommand<bool>
{
    public Guid EdgeId { get; set; }
    public string? GeometryType { get; set; }
    public decimal? RadiusMm { get; set; }
    public decimal? ArcAngleDeg { get; set; }
    public decimal? GradePct { get; set; }
    public string? GeometryJson { get; set; }
}

public class UpdateEdgeGeometryCommandHandler : ICommandHandler<UpdateEdgeGeometryCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UpdateEdgeGeometryCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(UpdateEdgeGeometryCommand command, CancellationToken cancellationToken = default)
    {
        // Only live edges in the current tenant are found; anything else returns false before any
        // change is made.
        var tenantId = _tenantService.GetCurrentTenantId();
        var edge = await _context.LayoutGraphEdges
            .FirstOrDefaultAsync(e => e.Id == command.EdgeId && e.OrganizationId == tenantId && e.DeletedAt == null, cancellationToken);

        if (edge == null)
        {
            return false;
        }

        if (command.GeometryType != null)
        {
            edge.SetGeometryType(command.GeometryType);
        }

        // Radius and angle are stored only as a pair; either one alone is not written.
        if (command.RadiusMm.HasValue && command.ArcAngleDeg.HasValue)
        {
            edge.SetArcGeometry(command.RadiusMm.Value, command.ArcAngleDeg.Value);
        }

        if (command.GradePct.HasValue)
        {
            edge.SetGrade(command.GradePct.Value);
        }

        if (command.GeometryJson != null)
        {
            edge.SetGeometryJson(command.GeometryJson);
        }

        // Recompute length from geometry
        var effectiveType = command.GeometryType ?? edge.GeometryType;
        // The type match ignores case. Types other than Arc and Straight leave LengthMm unchanged.
        if (string.Equals(effectiveType, "Arc", StringComparison.OrdinalIgnoreCase))
        {
            var radius = command.RadiusMm ?? edge.RadiusMm;
            var angle = command.ArcAngleDeg ?? edge.ArcAngleDeg;
            // If either value is missing, from the command and from the edge, LengthMm keeps its
            // old value.
            if (radius.HasValue && angle.HasValue)
            {
                var arcLen = TrackGeometry.ArcLength((double)radius.Value, (double)angle.Value);
                // Math.Round rounds to even, so 942.5 gives 942 and 943.5 gives 944 before the int
                // cast.
                edge.SetLengthMm((int)Math.Round(arcLen));
            }
        }
        else if (string.Equals(effectiveType, "Straight", StringComparison.OrdinalIgnoreCase))
        {
            // The length comes from the two node positions. If either node is not found, LengthMm
            // is left as it was.
            var source = await _context.LayoutGraphNodes
                .FirstOrDefaultAsync(n => n.Id == edge.SourceNodeId, cancellationToken);
            var target = await _context.LayoutGraphNodes
                .FirstOrDefaultAsync(n => n.Id == edge.TargetNodeId, cancellationToken);

            if (source != null && target != null)
            {
                var dist = TrackGeometry.Distance(source.WorldX, source.WorldY, target.WorldX, target.WorldY);
                edge.SetLengthMm((int)Math.Round(dist));
            }
        }

        // The geometry setters and the recomputed length are saved together in one call.
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
