/*
 * Reads one layout's track graph for the current tenant, covering nodes, edges, power districts
 * and their district-to-edge links, and flattens it into a LayoutGraphDto. It follows the same
 * steps as GetLayoutGraphForEditorQueryHandler but leaves out operations variables. Each set gets
 * a filtered query, the links get a second query keyed by the loaded district ids, and mapping
 * then happens in memory.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities.RailCommand;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Only the layout id is sent; the organization comes from ITenantService at handle time, so the
/// result holds only rows of the current tenant whatever id is passed.
/// </summary>
public class GetLayoutGraphQuery : IQuery<LayoutGraphDto?>
{
    public Guid LayoutId { get; set; }
}

public class GetLayoutGraphQueryHandler : IQueryHandler<GetLayoutGraphQuery, LayoutGraphDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetLayoutGraphQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<LayoutGraphDto?> HandleAsync(GetLayoutGraphQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // A null tenant gives a null result, while an unknown or empty layout gives a DTO with
        // empty lists, so callers can tell the two apart.
        if (tenantId is null) return null;

        // Every set must match layout, organization and a null DeletedAt.
        var nodes = await _context.LayoutGraphNodes
            .Where(n => n.LayoutId == query.LayoutId && n.OrganizationId == tenantId.Value && n.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var edges = await _context.LayoutGraphEdges
            .Where(e => e.LayoutId == query.LayoutId && e.OrganizationId == tenantId.Value && e.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var districts = await _context.PowerDistricts
            .Where(d => d.LayoutId == query.LayoutId && d.OrganizationId == tenantId.Value && d.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // The links are fetched with Contains over the district ids, which EF Core turns into an
        // IN list; links of soft-deleted or foreign districts fall away because their districts
        // were filtered out above.
        var districtIds = districts.Select(d => d.Id).ToList();
        var districtEdges = await _context.PowerDistrictEdges
            .Where(de => districtIds.Contains(de.PowerDistrictId))
            .ToListAsync(cancellationToken);

        // Node and edge fields are copied one to one; only NodeType and DeviceType change form,
        // becoming enum names through ToString.
        return new LayoutGraphDto
        {
            LayoutId = query.LayoutId,
            Nodes = nodes.Select(n => new GraphNodeDto
            {
                Id = n.Id,
                Name = n.Name,
                NodeType = n.NodeType.ToString(),
                GridX = n.GridX,
                GridY = n.GridY,
                WorldX = n.WorldX,
                WorldY = n.WorldY,
                WorldZ = n.WorldZ,
                Rotation = n.Rotation,
                FrogNumber = n.FrogNumber,
                TrackClass = n.TrackClass,
                ManufacturerPartCode = n.ManufacturerPartCode,
                MaxSpeedMph = n.MaxSpeedMph,
                IsNetworkGateway = n.IsNetworkGateway,
                IsModuleBoundary = n.IsModuleBoundary,
                ConfigJson = n.ConfigJson
            }).ToList(),
            Edges = edges.Select(e => new GraphEdgeDto
            {
                Id = e.Id,
                SourceNodeId = e.SourceNodeId,
                TargetNodeId = e.TargetNodeId,
                GeometryType = e.GeometryType,
                TrackClass = e.TrackClass,
                RadiusMm = e.RadiusMm,
                ArcAngleDeg = e.ArcAngleDeg,
                GradePct = e.GradePct,
                ManufacturerPartCode = e.ManufacturerPartCode,
                GeometryJson = e.GeometryJson,
                LengthMm = e.LengthMm,
                MaxSpeedMph = e.MaxSpeedMph,
                IsBidirectional = e.IsBidirectional,
                ConfigJson = e.ConfigJson
            }).ToList(),
            PowerDistricts = districts.Select(d => new PowerDistrictDto
            {
                Id = d.Id,
                Name = d.Name,
                DeviceType = d.DeviceType.ToString(),
                HardwareAddress = d.HardwareAddress
            }).ToList(),
            PowerDistrictEdges = districtEdges.Select(de => new PowerDistrictEdgeDto
            {
                PowerDistrictId = de.PowerDistrictId,
                EdgeId = de.EdgeId
            }).ToList()
        };
    }
}
