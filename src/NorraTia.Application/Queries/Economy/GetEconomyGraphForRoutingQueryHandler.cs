using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Extensions;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Bulk graph fetch for the cost layer's Dijkstra routing engine. The cost
/// layer calls this once per scan, builds an in-memory adjacency list, then
/// runs shortest-path queries against it. We deliberately separate this from
/// <see cref="GetEconomyNetworkQuery"/>: that one feeds the review page/KML
/// editor and includes labels and bounding-box filters; this one is purely a
/// routing graph and filters aggressively on mode + era so the cost layer
/// gets a clean input.
///
/// Returns nodes + edges in a single response so the cost layer can construct
/// its adjacency lists with one round-trip.
/// </summary>
public class GetEconomyGraphForRoutingQueryHandler
    : IQueryHandler<GetEconomyGraphForRoutingQuery, Result<EconomyRoutingGraphDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetEconomyGraphForRoutingQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<EconomyRoutingGraphDto>> HandleAsync(
        GetEconomyGraphForRoutingQuery query, CancellationToken cancellationToken = default)
    {
        // Only the country is mandatory; without it the node query would have no country scope, so
        // the request fails before any database access.
        if (string.IsNullOrWhiteSpace(query.CountryCode))
        {
            return Result<EconomyRoutingGraphDto>.Failure("CountryCode is required");
        }

        // An explicit tenant on the query takes precedence; otherwise the caller's current tenant
        // supplies the visibility lens.
        var tenantId = query.TenantId ?? _tenantService.CurrentTenantId;
        // Modes are compared as their enum names because the stored Mode columns are strings. An
        // empty Modes list means no mode filter at all.
        var modeNames = query.Modes.Select(m => m.ToString()).ToList();
        var hasModeFilter = modeNames.Count > 0;

        // Nodes first — we need their IDs to scope the edges/arcs query.
        // visibleToTenant: a tenant modeler sees global + own; cost-engine
        // routing graphs read with identity tenantId so they get globals only.
        var nodes = await _context.EconomyNodes
            .VisibleToTenant(tenantId)
            .Where(n => n.CountryCode == query.CountryCode)
            .Where(n => query.RegionCode == null || n.RegionCode == query.RegionCode)
            .Where(n => !hasModeFilter || modeNames.Contains(n.Mode))
            .Select(n => new EconomyGraphNodeDto
            {
                Id = n.Id,
                Mode = n.Mode,
                NodeType = n.NodeType,
                Latitude = n.Latitude,
                Longitude = n.Longitude,
                CountryCode = n.CountryCode,
                RegionCode = n.RegionCode,
                ValidFromEra = n.ValidFromEra,
                ValidToEra = n.ValidToEra
            })
            .ToListAsync(cancellationToken);

        // Node IDs scope both later queries, so a country or region with no matching nodes yields
        // empty edge and arc lists too.
        var nodeIds = nodes.Select(n => n.Id).ToList();

        // An edge is kept only when both endpoints are in the node set. Links that cross the
        // region boundary, or that touch a node of a filtered-out mode, are dropped, so every edge
        // refers to a returned node.
        var edges = await _context.EconomyEdges
            .VisibleToTenant(tenantId)
            .Where(e => nodeIds.Contains(e.FromNodeId) && nodeIds.Contains(e.ToNodeId))
            .Where(e => !hasModeFilter || modeNames.Contains(e.Mode))
            .Select(e => new EconomyGraphEdgeDto
            {
                Id = e.Id,
                FromNodeId = e.FromNodeId,
                ToNodeId = e.ToNodeId,
                Mode = e.Mode,
                DistanceKm = e.DistanceKm,
                TypicalTransitHours = e.TypicalTransitHours,
                CapacityPerDay = e.CapacityPerDay,
                ValidFromEra = e.ValidFromEra,
                ValidToEra = e.ValidToEra
            })
            .ToListAsync(cancellationToken);

        // A mode-change arc is kept if either side's mode is requested. For example, with only
        // Rail requested, a Rail-to-Road arc still comes back, even though the Road edges do not.
        var transferArcs = await _context.TransferArcs
            .VisibleToTenant(tenantId)
            .Where(t => nodeIds.Contains(t.NodeId))
            .Where(t => !hasModeFilter
                || modeNames.Contains(t.FromMode)
                || modeNames.Contains(t.ToMode))
            .Select(t => new EconomyGraphTransferArcDto
            {
                Id = t.Id,
                NodeId = t.NodeId,
                FromMode = t.FromMode,
                ToMode = t.ToMode,
                TransitHours = t.TransitHours,
                CapacityPerDay = t.CapacityPerDay,
                ValidFromEra = t.ValidFromEra,
                ValidToEra = t.ValidToEra
            })
            .ToListAsync(cancellationToken);

        return Result<EconomyRoutingGraphDto>.Success(new EconomyRoutingGraphDto
        {
            Nodes = nodes,
            Edges = edges,
            TransferArcs = transferArcs
        });
    }
}
