/*
 * Finds a route between two switchboard block cells of a layout for the current tenant. The
 * handler checks the tenant, the layout and both cells in turn. It maps each cell to a node of the
 * layout's derived graph snapshot and converts the snapshot's live nodes and edges into
 * pathfinding inputs. The pathfinding service's result is returned as is. Each failed check
 * returns an unsuccessful result with an error message instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Both cell ids are switchboard cell ids, which the handler maps to graph node ids. LayoutId
/// selects the graph snapshot.
/// </summary>
public class FindRoutePathCommand : ICommand<RoutePathResult>
{
    public Guid LayoutId { get; set; }
    public Guid StartBlockCellId { get; set; }
    public Guid EndBlockCellId { get; set; }
}

public class FindRoutePathCommandHandler : ICommandHandler<FindRoutePathCommand, RoutePathResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IRoutePathfindingService _pathfinding;
    private readonly Interfaces.IDerivedGraphProvider _derivedGraphProvider;

    public FindRoutePathCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IRoutePathfindingService pathfinding,
        Interfaces.IDerivedGraphProvider derivedGraphProvider)
    {
        _context = context;
        _tenantService = tenantService;
        _pathfinding = pathfinding;
        _derivedGraphProvider = derivedGraphProvider;
    }

    public async Task<RoutePathResult> HandleAsync(FindRoutePathCommand command, CancellationToken cancellationToken = default)
    {
        // An empty tenant id gets the same "Layout not found" message as a missing layout, so
        // callers cannot tell the two cases apart.
        var tenantId = _tenantService.GetCurrentTenantId();
        if (tenantId == Guid.Empty)
        {
            return new RoutePathResult { Success = false, ErrorMessage = "Layout not found" };
        }

        // The layout must belong to the tenant and must not be deleted. The cell lookups below
        // filter by tenant only, not by layout.
        var layoutExists = await _context.Layouts
            .AnyAsync(l => l.Id == command.LayoutId && l.OrganizationId == tenantId && l.DeletedAt == null, cancellationToken);
        if (!layoutExists)
        {
            return new RoutePathResult { Success = false, ErrorMessage = "Layout not found" };
        }

        // Both cells are fetched before either is tested. When both are missing, the start cell's
        // error is the one reported.
        var startCell = await _context.SwitchboardCells
            .FirstOrDefaultAsync(c => c.Id == command.StartBlockCellId && c.OrganizationId == tenantId && c.DeletedAt == null, cancellationToken);
        var endCell = await _context.SwitchboardCells
            .FirstOrDefaultAsync(c => c.Id == command.EndBlockCellId && c.OrganizationId == tenantId && c.DeletedAt == null, cancellationToken);

        if (startCell == null)
        {
            return new RoutePathResult { Success = false, ErrorMessage = "Start block has no graph node. Save the layout first to generate the graph." };
        }

        if (endCell == null)
        {
            return new RoutePathResult { Success = false, ErrorMessage = "End block has no graph node. Save the layout first to generate the graph." };
        }

        // The snapshot is keyed by layout id. A missing snapshot, or one with no live nodes, gets
        // the message asking the user to save the layout.
        var snapshot = await _derivedGraphProvider.GetSnapshotAsync(command.LayoutId, cancellationToken);
        if (snapshot == null || snapshot.LiveNodes.Count == 0)
        {
            return new RoutePathResult { Success = false, ErrorMessage = "No graph nodes found. Save the layout first to generate the graph." };
        }

        // CellToNode maps a cell id to its node id. A cell that exists in the database but has no
        // entry in the map produces the same message as a cell that is missing altogether.
        var startNodeId = snapshot.CellToNode.TryGetValue(startCell.Id, out var startNode) ? startNode : null;
        var endNodeId = snapshot.CellToNode.TryGetValue(endCell.Id, out var endNode) ? endNode : null;

        if (startNodeId == null)
        {
            return new RoutePathResult { Success = false, ErrorMessage = "Start block has no graph node. Save the layout first to generate the graph." };
        }

        if (endNodeId == null)
        {
            return new RoutePathResult { Success = false, ErrorMessage = "End block has no graph node. Save the layout first to generate the graph." };
        }

        // Node types are passed as their enum names, and ports stay as the raw PortsJson string.
        var nodes = snapshot.LiveNodes.Select(n => new PathfindingNode(n.Id, n.NodeType.ToString(), n.GridX, n.GridY, n.PortsJson)).ToList();
        var edges = snapshot.LiveEdges.Select(e => new PathfindingEdge(e.Id, e.SourceNodeId, e.TargetNodeId, e.SourcePortName, e.TargetPortName)).ToList();

        // The pathfinding result is returned unchanged, whether it reports success or failure.
        return _pathfinding.FindPath(startNodeId.Value, endNodeId.Value, nodes, edges);
    }
}
