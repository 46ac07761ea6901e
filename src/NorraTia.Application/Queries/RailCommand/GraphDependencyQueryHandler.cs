using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.Routing;
using NorraTia.Domain.Topology;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Resolves the dependents for a graph node or edge.
///
/// Loads the LayoutGraphNode + LayoutGraphEdge rows scoped to the current tenant, reconstructs
/// an in-memory TrackGraph, and delegates to GraphDependencyResolver.
///
/// A missing tenant, or a query naming neither a node nor an edge, yields GraphDependents.Empty
/// rather than an exception. OrganizationId is asserted on both node and edge queries.
/// </summary>
public class GraphDependencyQueryHandler : IQueryHandler<GraphDependencyQuery, GraphDependents>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GraphDependencyQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<GraphDependents> HandleAsync(GraphDependencyQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // The early return happens before any database read, so a call with no tenant or no
        // selection costs no query.
        if (tenantId is null || (query.NodeId is null && query.EdgeId is null))
        {
            return GraphDependents.Empty;
        }

        // Only the columns the graph needs are projected; the tenant and deletion filters keep
        // other organisations' and removed rows out of the graph.
        var nodes = await _context.LayoutGraphNodes
            .Where(n => n.LayoutId == query.LayoutId && n.OrganizationId == tenantId.Value && n.DeletedAt == null)
            .Select(n => new { n.Id, n.Name, n.NodeType })
            .ToListAsync(cancellationToken);

        var edges = await _context.LayoutGraphEdges
            .Where(e => e.LayoutId == query.LayoutId && e.OrganizationId == tenantId.Value && e.DeletedAt == null)
            .Select(e => new { e.Id, e.SourceNodeId, e.TargetNodeId, e.IsBidirectional })
            .ToListAsync(cancellationToken);

        // Nodes are added before edges so every edge can refer to nodes already in the graph.
        var graph = new TrackGraph(query.LayoutId);
        foreach (var n in nodes)
        {
            graph.AddNode(new GraphNode(n.Id, n.Name, n.NodeType));
        }

        foreach (var e in edges)
        {
            // Each edge is built with the fixed label "Main" and its stored direction flag.
            graph.AddEdge(new GraphEdge(e.Id, e.SourceNodeId, e.TargetNodeId, "Main")
            {
                IsBidirectional = e.IsBidirectional,
            });
        }

        // When both ids are given the node wins; the edge id is read only when the node id is
        // null, which the guard above guarantees is then set.
        return query.NodeId is not null
            ? GraphDependencyResolver.GetDependents(graph, query.NodeId.Value)
            : GraphDependencyResolver.GetDependentsOfEdge(graph, query.EdgeId!.Value);
    }
}
