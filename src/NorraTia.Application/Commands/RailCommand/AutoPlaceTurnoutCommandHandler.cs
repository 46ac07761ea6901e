/*
 * Inserts a turnout into an existing edge and adds a branch to a new bumper. The split point lies
 * at fraction ParameterT along the straight line between the edge's endpoints. The original edge
 * is soft-deleted, and the turnout and bumper nodes are added and saved first. Three edges follow:
 * source to turnout, turnout to target, and a straight branch from turnout to bumper. The turnout
 * gets the frog number that TrackClassDefaults gives for the requested track class, and the
 * handler returns the turnout id.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Topology;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class AutoPlaceTurnoutCommand : ICommand<Guid>
{
    public Guid LayoutId { get; set; }
    public Guid ExistingEdgeId { get; set; }
    /// <summary>
    /// The fraction of the way from the source node to the target node where the turnout is placed;
    /// 0.3 puts it 30% of the way along.
    /// </summary>
    public double ParameterT { get; set; }
    public double BranchEndX { get; set; }
    public double BranchEndY { get; set; }
    /// <summary>
    /// Used for the turnout node, for the class defaults lookup and for all three new edges.
    /// </summary>
    public string TrackClass { get; set; } = "Main";
}

public class AutoPlaceTurnoutCommandHandler : ICommandHandler<AutoPlaceTurnoutCommand, Guid>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public AutoPlaceTurnoutCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Guid> HandleAsync(AutoPlaceTurnoutCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        // 1. Load the existing edge and its endpoint nodes
        var edge = await _context.LayoutGraphEdges
            .FirstOrDefaultAsync(e => e.Id == command.ExistingEdgeId
                && e.LayoutId == command.LayoutId
                && e.OrganizationId == tenantId
                && e.DeletedAt == null, cancellationToken)
            ?? throw new InvalidOperationException("Edge not found.");

        var source = await _context.LayoutGraphNodes
            .FirstOrDefaultAsync(n => n.Id == edge.SourceNodeId && n.DeletedAt == null, cancellationToken)
            ?? throw new InvalidOperationException("Source node not found.");

        var target = await _context.LayoutGraphNodes
            .FirstOrDefaultAsync(n => n.Id == edge.TargetNodeId && n.DeletedAt == null, cancellationToken)
            ?? throw new InvalidOperationException("Target node not found.");

        // 2. Compute split point
        var (splitX, splitY) = TrackGeometry.SplitSegmentAt(
            source.WorldX, source.WorldY,
            target.WorldX, target.WorldY,
            command.ParameterT);

        // 3. Soft-delete the original edge
        edge.DeletedAt = DateTime.UtcNow;

        // 4. Apply class-aware defaults
        var trackDefaults = TrackClassDefaults.Get(command.TrackClass);

        // 5. Create turnout node
        var turnout = LayoutGraphNode.Create(
            command.LayoutId, tenantId,
            "Turnout", GraphNodeType.Turnout,
            0, 0,
            splitX, splitY, 0);
        // The frog number comes from the class defaults, not from the command.
        turnout.SetFrogNumber(trackDefaults.DefaultFrogNumber);
        turnout.SetTrackClass(command.TrackClass);

        _context.LayoutGraphNodes.Add(turnout);

        // 6. Create bumper node at branch end
        var bumper = LayoutGraphNode.Create(
            command.LayoutId, tenantId,
            "Bumper", GraphNodeType.Bumper,
            0, 0,
            command.BranchEndX, command.BranchEndY, 0);
        _context.LayoutGraphNodes.Add(bumper);

        // The first save commits the soft-delete, the turnout and the bumper; the edges are added
        // in a second save.
        await _context.SaveChangesAsync(cancellationToken);

        // 7. Create 3 new edges
        var totalLen = TrackGeometry.Distance(source.WorldX, source.WorldY, target.WorldX, target.WorldY);
        // The straight-line length is split by ParameterT: with totalLen 1002 and T 0.25, 250.5
        // rounds to even (250) and 751.5 rounds to 752, which still sum to 1002.
        var lenSourceTurnout = (int)Math.Round(totalLen * command.ParameterT);
        var lenTurnoutTarget = (int)Math.Round(totalLen * (1.0 - command.ParameterT));

        // The main-line edges take the track class from the command, not from the original edge,
        // while geometry type and max speed are copied from the original.
        var edge1 = LayoutGraphEdge.Create(
            command.LayoutId, tenantId,
            source.Id, turnout.Id,
            edge.GeometryType, command.TrackClass,
            lengthMm: lenSourceTurnout > 0 ? lenSourceTurnout : null,
            maxSpeedMph: edge.MaxSpeedMph);

        var edge2 = LayoutGraphEdge.Create(
            command.LayoutId, tenantId,
            turnout.Id, target.Id,
            edge.GeometryType, command.TrackClass,
            lengthMm: lenTurnoutTarget > 0 ? lenTurnoutTarget : null,
            maxSpeedMph: edge.MaxSpeedMph);

        // The branch length runs from the computed split point to the branch end, not from the
        // source node.
        var branchLen = (int)Math.Round(TrackGeometry.Distance(splitX, splitY, command.BranchEndX, command.BranchEndY));
        // The branch edge is always "Straight" and has no max speed.
        var edge3 = LayoutGraphEdge.Create(
            command.LayoutId, tenantId,
            turnout.Id, bumper.Id,
            "Straight", command.TrackClass,
            lengthMm: branchLen > 0 ? branchLen : null,
            maxSpeedMph: null);

        _context.LayoutGraphEdges.Add(edge1);
        _context.LayoutGraphEdges.Add(edge2);
        _context.LayoutGraphEdges.Add(edge3);

        await _context.SaveChangesAsync(cancellationToken);

        return turnout.Id;
    }
}
