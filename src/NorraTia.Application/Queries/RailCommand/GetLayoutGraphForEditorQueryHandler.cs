/*
 * Gathers everything the layout editor needs for one layout in the current tenant: graph nodes,
 * edges, power districts, the links between districts and edges, and operations variables. Each
 * set is loaded by its own awaited query that keeps only rows of this layout and organization with
 * no DeletedAt. The district-edge query runs after the district query because it is driven by the
 * district ids just read. All entities are then mapped in memory into one LayoutGraphEditorDto,
 * with enum fields turned into their names.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities.RailCommand;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Returns every node/edge/district/variable for a layout, for the layout editor.
/// </summary>
public class GetLayoutGraphForEditorQueryHandler : IQueryHandler<GetLayoutGraphForEditorQuery, LayoutGraphEditorDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public GetLayoutGraphForEditorQueryHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<LayoutGraphEditorDto?> HandleAsync(
        GetLayoutGraphForEditorQuery query, CancellationToken cancellationToken = default)
    {
        // With no resolved tenant the handler returns null, while a layout id that matches nothing
        // still gives a DTO whose lists are all empty.
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId == null)
            return null;

        // The same three-part filter is repeated for nodes, edges, districts and variables, so
        // rows of other organizations and soft-deleted rows never reach the editor.
        var nodes = await _context.LayoutGraphNodes
            .Where(n => n.LayoutId == query.LayoutId
                     && n.OrganizationId == tenantId.Value
                     && n.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var edges = await _context.LayoutGraphEdges
            .Where(e => e.LayoutId == query.LayoutId
                     && e.OrganizationId == tenantId.Value
                     && e.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var districts = await _context.PowerDistricts
            .Where(d => d.LayoutId == query.LayoutId
                     && d.OrganizationId == tenantId.Value
                     && d.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // District-edge links have no organization or deletion filter of their own; they are
        // scoped only by belonging to the districts already filtered above, so a link to a deleted
        // district is dropped. An empty district list yields no links.
        var districtIds = districts.Select(d => d.Id).ToList();
        var districtEdges = await _context.PowerDistrictEdges
            .Where(de => districtIds.Contains(de.PowerDistrictId))
            .ToListAsync(cancellationToken);

        // Variables are the one set this handler adds beyond what GetLayoutGraphQueryHandler
        // returns.
        var variables = await _context.OperationsVariables
            .Where(v => v.LayoutId == query.LayoutId
                     && v.OrganizationId == tenantId.Value
                     && v.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Mapping runs on the loaded lists, not in SQL; NodeType, DeviceType and VariableType are
        // sent through ToString, so the client sees enum names rather than numeric values.
        return new LayoutGraphEditorDto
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
            }).ToList(),
            Variables = variables.Select(v => new OperationsVariableDto
            {
                Id = v.Id,
                Name = v.Name,
                VariableType = v.VariableType.ToString(),
                DefaultValue = v.DefaultValue,
                GroupName = v.GroupName
            }).ToList()
        };
    }
}
