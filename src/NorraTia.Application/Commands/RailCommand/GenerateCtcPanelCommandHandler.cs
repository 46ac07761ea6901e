/*
 * Builds a CTC switchboard panel for one layout from its graph. The layout, its nodes and its
 * edges are read under the same tenant and soft-delete filter, then copied into DTOs that
 * CtcPanelGenerator turns into a spec of grid size, cells and warnings. The panel is saved first,
 * then one SwitchboardCell per spec cell is added and saved in a second call. The generator's
 * warnings are both logged and returned.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Command handler that auto-generates a CTC panel from a graph&apos;s node/edge
/// structure — sits alongside <see cref="ImportJmriToGraphCommandHandler"/>
/// as a second entry point for CTC panel creation.
/// </summary>
public class GenerateCtcPanelCommandHandler : ICommandHandler<GenerateCtcPanelCommand, GenerateCtcPanelResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    /// <summary>
    /// Resolves each spec cell's element type code into the element type whose Id the stored cell
    /// references.
    /// </summary>
    private readonly IElementTypeCatalog _elementCatalog;
    private readonly ILogger<GenerateCtcPanelCommandHandler> _logger;

    public GenerateCtcPanelCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IElementTypeCatalog elementCatalog,
        ILogger<GenerateCtcPanelCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _elementCatalog = elementCatalog;
        _logger = logger;
    }

    public async Task<GenerateCtcPanelResult> HandleAsync(
        GenerateCtcPanelCommand command, CancellationToken cancellationToken = default)
    {
        // The tenant id scopes all three queries and is stamped on the new panel and on every
        // cell.
        var tenantId = _tenantService.GetCurrentTenantId();

        var layout = await _context.Layouts
            .FirstOrDefaultAsync(l => l.Id == command.LayoutId
                && l.OrganizationId == tenantId
                && l.DeletedAt == null, cancellationToken);

        // A missing layout, one owned by another tenant, or a soft-deleted one all end here,
        // before anything is written.
        if (layout is null)
        {
            throw new InvalidOperationException($"Layout {command.LayoutId} not found.");
        }

        // An empty graph is not rejected here; the generator simply receives empty node and edge
        // lists.
        var nodes = await _context.LayoutGraphNodes
            .Where(n => n.LayoutId == command.LayoutId
                && n.OrganizationId == tenantId
                && n.DeletedAt == null)
            .ToListAsync(cancellationToken);

        var edges = await _context.LayoutGraphEdges
            .Where(e => e.LayoutId == command.LayoutId
                && e.OrganizationId == tenantId
                && e.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // Project entities into the plain DTOs the pure-function generator works on
        // (the JmriToGraphConverter pattern) so the Application project doesn't
        // depend on any Blazor/framework type.
        var nodeDtos = nodes.Select(n => new GraphNodeDto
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
        }).ToList();

        var edgeDtos = edges.Select(e => new GraphEdgeDto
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
        }).ToList();

        var generator = new CtcPanelGenerator();
        // EraStyle is "ModernPower" unless the caller sets it; the layout's CtcBreakPointNodeId is
        // passed through unchanged.
        var spec = generator.Generate(nodeDtos, edgeDtos, command.EraStyle, layout.CtcBreakPointNodeId);

        // Each grid side is clamped to at least 1, so a spec of 0 x 3 becomes a 1 x 3 panel
        // starting at column and row 0 with 80-unit cells.
        var panel = SwitchboardPanel.Create(
            command.LayoutId,
            tenantId,
            command.PanelName,
            index: 0,
            gridWidth: Math.Max(spec.GridWidth, 1),
            gridHeight: Math.Max(spec.GridHeight, 1),
            minCol: 0,
            minRow: 0,
            cellSize: 80,
            default(Guid));

        _context.SwitchboardPanels.Add(panel);
        // This save stores the panel before any cell exists, so if a later step throws, such as
        // the catalog lookup, the panel row stays stored without its cells.
        await _context.SaveChangesAsync(cancellationToken);

        foreach (var cellSpec in spec.Cells)
        {
            var elementType = _elementCatalog.GetByCode(cellSpec.ElementTypeCode);

            var cell = SwitchboardCell.Create(
                panel.Id,
                tenantId,
                cellSpec.Col,
                cellSpec.Row,
                cellSpec.Band,
                elevation: 0,
                elementTypeId: elementType.Id,
                orientation: cellSpec.Orientation);

            // Optional values are applied only when the spec supplies them; a span is set only for
            // widths above 1 and always with height 1, so width 3 becomes a 3 x 1 span.
            if (cellSpec.Name is not null) cell.SetName(cellSpec.Name);
            if (cellSpec.DccAddress is not null) cell.SetDccAddress(cellSpec.DccAddress);
            if (cellSpec.GraphNodeId is not null) cell.SetGraphNodeId(cellSpec.GraphNodeId);
            if (cellSpec.SpanWidth > 1) cell.SetSpan(cellSpec.SpanWidth, 1);

            _context.SwitchboardCells.Add(cell);
        }

        // All cells are written together in this one save.
        await _context.SaveChangesAsync(cancellationToken);

        foreach (var warning in spec.Warnings)
        {
            _logger.LogWarning("CTC panel generator warning for layout {LayoutId} ({PanelName}): {Warning}",
                command.LayoutId, command.PanelName, warning);
        }

        // The warnings are copied into a new list, so the result does not share the spec's list.
        return new GenerateCtcPanelResult
        {
            PanelId = panel.Id,
            Warnings = spec.Warnings.ToList()
        };
    }
}
