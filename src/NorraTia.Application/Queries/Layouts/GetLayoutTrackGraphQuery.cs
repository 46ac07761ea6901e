/*
 * Builds the track graph of one tenant-owned layout from its live nodes and edges. A tenant-scoped
 * existence check runs first, and the node and edge queries that follow filter only by LayoutId.
 * That makes the order of the checks essential for tenant isolation. The rows are mapped into node
 * and edge DTOs and handed to TrackGraphBuilder.Build.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Topology;

namespace NorraTia.Application.Queries.Layouts
{
    public class GetLayoutTrackGraphQuery : IQuery<TrackGraph>
    {
        public Guid LayoutId { get; set; }
    }

    public class GetLayoutTrackGraphQueryHandler : IQueryHandler<GetLayoutTrackGraphQuery, TrackGraph>
    {
        private readonly IApplicationDbContext _context;
        private readonly ITenantService _tenantService;

        public GetLayoutTrackGraphQueryHandler(IApplicationDbContext context, ITenantService tenantService)
        {
            _context = context;
            _tenantService = tenantService;
        }

        /// <summary>
        /// Returns null when there is no tenant, when the layout is missing or deleted, or when it
        /// has no live nodes.
        /// </summary>
        public async Task<TrackGraph?> HandleAsync(GetLayoutTrackGraphQuery query, CancellationToken ct = default)
        {
            var organizationId = _tenantService.CurrentTenantId;
            if (organizationId == null)
                return null;

            // AnyAsync only checks that the row exists and loads nothing. The later queries rely
            // on it because they do not filter by organization.
            var layoutExists = await _context.Layouts
                .AnyAsync(l => l.Id == query.LayoutId && l.OrganizationId == organizationId && l.DeletedAt == null, ct);

            if (!layoutExists)
                return null;

            var nodes = await _context.LayoutGraphNodes
                .Where(n => n.LayoutId == query.LayoutId && n.DeletedAt == null)
                .ToListAsync(ct);

            // A layout with zero nodes gives null, the same result as a missing layout, rather
            // than an empty graph.
            if (nodes.Count == 0)
                return null;

            // The set of live node ids is used by the edge query's Contains filter, which EF Core
            // sends to the database as a list of ids.
            var nodeIds = nodes.Select(n => n.Id).ToHashSet();

            // An edge is kept only if both ends are live nodes, so an edge whose other end was
            // deleted never reaches the builder.
            var edges = await _context.LayoutGraphEdges
                .Where(e => e.LayoutId == query.LayoutId && e.DeletedAt == null)
                .Where(e => nodeIds.Contains(e.SourceNodeId) && nodeIds.Contains(e.TargetNodeId))
                .ToListAsync(ct);

            var nodeDtos = nodes.Select(n => new NodeDto
            {
                Id = n.Id,
                Name = n.Name,
                NodeType = n.NodeType,
                GridX = n.GridX,
                GridY = n.GridY,
                MaxSpeedMph = n.MaxSpeedMph,
                IsNetworkGateway = n.IsNetworkGateway,
                IsModuleBoundary = n.IsModuleBoundary,
                ConfigJson = n.ConfigJson,
                PortsJson = n.PortsJson,
                InternalRoutesJson = n.InternalRoutesJson
            }).ToList();

            var edgeDtos = edges.Select(e => new EdgeDto
            {
                Id = e.Id,
                SourceNodeId = e.SourceNodeId,
                TargetNodeId = e.TargetNodeId,
                TrackClass = e.TrackClass,
                LengthMm = e.LengthMm,
                MaxSpeedMph = e.MaxSpeedMph,
                IsBidirectional = e.IsBidirectional,
                ConfigJson = e.ConfigJson,
                SourcePortName = e.SourcePortName,
                TargetPortName = e.TargetPortName,
                TransportMode = e.TransportMode
            }).ToList();

            // The builder gets the layout id and both DTO lists; the edge list is already limited
            // to live endpoints.
            return TrackGraphBuilder.Build(query.LayoutId, nodeDtos, edgeDtos);
        }
    }
}
