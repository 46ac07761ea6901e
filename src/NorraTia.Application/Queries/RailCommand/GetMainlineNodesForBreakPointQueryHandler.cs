/*
 * Lists the layout nodes of the current tenant that a section break may be placed on. It loads the
 * layout's non-deleted nodes, then the edges whose track class is "main" in any letter case. It
 * keeps a node only if it is an endpoint of such an edge and is a section boundary or a left or
 * right junction. The two reads are separate database round trips, and the matching, naming and
 * sorting happen in memory.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Results are sorted by the node type's enum name as text, so the order is alphabetical, not by
/// enum value, and then by name. An unnamed JunctionLeft node whose id starts "3f2a9c1d-" is listed
/// as "JunctionLeft 3f2a9c1d".
/// </summary>
public class GetMainlineNodesForBreakPointQueryHandler
    : IQueryHandler<GetMainlineNodesForBreakPointQuery, IReadOnlyList<MainlineNodeOptionDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetMainlineNodesForBreakPointQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    /// <summary>
    /// Retrieves nodes that are part of edges running along the "main" track 
    /// within the specified layout.
    /// </summary>
    public async Task<IReadOnlyList<MainlineNodeOptionDto>> HandleAsync(
        GetMainlineNodesForBreakPointQuery query,
        CancellationToken cancellationToken = default)
    {
        // Both queries filter on this tenant id, so nodes and edges of other organizations are
        // never returned even if the layout id matches.
        var tenantId = _tenantService.GetCurrentTenantId();

        // 1. Fetch target node candidates within the tenant & layout scope
        var candidateNodes = await _context.LayoutGraphNodes
            .Where(n => n.LayoutId == query.LayoutId && 
                        n.OrganizationId == tenantId && 
                        n.DeletedAt == null)
            .Select(n => new { n.Id, n.Name, n.NodeType })
            .ToListAsync(cancellationToken);

        // Skips the edge query when the layout has no live nodes for this tenant.
        if (candidateNodes.Count == 0) 
            return Array.Empty<MainlineNodeOptionDto>();

        // 2. Fetch edges restricted to track class "main"
        var mainlineEdges = await _context.LayoutGraphEdges
            .Where(e => e.LayoutId == query.LayoutId &&
                        e.OrganizationId == tenantId &&
                        e.DeletedAt == null &&
                        e.TrackClass != null &&
                        e.TrackClass.ToLower() == "main")
            .Select(e => new { e.SourceNodeId, e.TargetNodeId })
            .ToListAsync(cancellationToken);

        // Holds the id of every endpoint of a main edge, and the set drops duplicates. A node that
        // touches at least one main edge qualifies, even if its other edges are not main.
        var mainlineSet = new HashSet<Guid>();
        foreach (var edge in mainlineEdges)
        {
            mainlineSet.Add(edge.SourceNodeId);
            mainlineSet.Add(edge.TargetNodeId);
        }

        // 3. Define node type kinds suitable for a logical section break point
        var allowedTypes = new HashSet<GraphNodeType>
        {
            GraphNodeType.SectionBoundary,
            GraphNodeType.JunctionLeft,
            GraphNodeType.JunctionRight
        };

        // 4. Filter mainline nodes and map to clean DTO
        return candidateNodes
            .Where(n => mainlineSet.Contains(n.Id) && allowedTypes.Contains(n.NodeType))
            .Select(n => new MainlineNodeOptionDto
            {
                Id = n.Id,
                Name = !string.IsNullOrWhiteSpace(n.Name) 
                            ? n.Name 
                            : $"{n.NodeType} {n.Id.ToString()[..8]}",
                NodeType = n.NodeType.ToString()
            })
            .OrderBy(o => o.NodeType)
            .ThenBy(o => o.Name)
            .ToList();
    }
}
