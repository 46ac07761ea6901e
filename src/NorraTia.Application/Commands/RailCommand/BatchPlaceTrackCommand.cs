/*
 * Places a chain of track nodes in one request and links each consecutive pair with a straight
 * edge. All nodes are saved first so each has its Id. Edges are then built from those Ids in list
 * order and saved in a second call. The returned Ids follow the input order.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Describes one node to place. Its position comes only from the world coordinates, and TrackClass
/// starts as Main unless set.
/// </summary>
public class BatchNodeSpec
{
    public GraphNodeType NodeType { get; set; }
    public double WorldX { get; set; }
    public double WorldY { get; set; }
    public string? Name { get; set; }
    public string TrackClass { get; set; } = "Main";
    public string? ManufacturerPartCode { get; set; }
}

public class BatchPlaceTrackCommand : ICommand<List<Guid>>
{
    public Guid LayoutId { get; set; }
    public List<BatchNodeSpec> Nodes { get; set; } = new();
}

public class BatchPlaceTrackCommandHandler
    : ICommandHandler<BatchPlaceTrackCommand, List<Guid>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService        _tenantService;

    public BatchPlaceTrackCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context       = context;
        _tenantService = tenantService;
    }

    public async Task<List<Guid>> HandleAsync(
        BatchPlaceTrackCommand command,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();
        var createdNodes = new List<LayoutGraphNode>();

        // Pass 1: create and save all nodes
        for (int i = 0; i < command.Nodes.Count; i++)
        {
            var spec  = command.Nodes[i];
            // Unnamed nodes are labelled by their 1-based position, so a third spec with no Name
            // becomes Node 3.
            var name  = spec.Name ?? $"Node {i + 1}";

            var node = LayoutGraphNode.Create(
                layoutId:       command.LayoutId,
                organizationId: tenantId,
                name:           name,
                nodeType:       spec.NodeType,
                gridX:          0,
                gridY:          0,
                worldX:         spec.WorldX,
                worldY:         spec.WorldY);

            // Falls back to Main when a caller assigns null explicitly, since the property
            // initialiser covers only the omitted case.
            var trackClass = spec.TrackClass ?? "Main";
            node.SetTrackClass(trackClass);

            // Blank or whitespace part codes are skipped rather than stored.
            if (!string.IsNullOrWhiteSpace(spec.ManufacturerPartCode))
            {
                node.SetManufacturerPartCode(spec.ManufacturerPartCode);
            }

            _context.LayoutGraphNodes.Add(node);
            createdNodes.Add(node);
        }

        // Runs even for an empty Nodes list, in which case an empty list is returned.
        await _context.SaveChangesAsync(cancellationToken);

        // Pass 2: create Straight edges between consecutive nodes using authoritative IDs
        for (int i = 1; i < createdNodes.Count; i++)
        {
            var fromNode   = createdNodes[i - 1];
            var toNode     = createdNodes[i];
            // Each edge takes the track class of its destination spec, so nodes N1, N2 and N3 give
            // edges using the classes of N2 and N3.
            var trackClass = command.Nodes[i].TrackClass ?? "Main";
            // The straight-line distance is rounded to a whole number. A result of 0, as for two
            // nodes at the same point, is passed as null.
            var lengthFt   = (int)Math.Round(
                NorraTia.Domain.Topology.TrackGeometry.Distance(fromNode.WorldX, fromNode.WorldY, toNode.WorldX, toNode.WorldY));

            var edge = LayoutGraphEdge.Create(
                layoutId:       command.LayoutId,
                organizationId: tenantId,
                sourceNodeId:   fromNode.Id,
                targetNodeId:   toNode.Id,
                geometryType:   "Straight",
                trackClass:     trackClass,
                lengthMm:       lengthFt > 0 ? lengthFt : null,
                maxSpeedMph:    null);

            _context.LayoutGraphEdges.Add(edge);
        }

        // With zero or one node no edge was added, so the second save is skipped.
        if (createdNodes.Count > 1)
        {
            await _context.SaveChangesAsync(cancellationToken);
        }

        return createdNodes.Select(n => n.Id).ToList();
    }
}
