/*
 * Builds the live editor's view of one layout's switchboard using two database reads. The first
 * read gets the current tenant's live panels for the layout, ordered by Index. The second read
 * gets those panels' live cells, which are then grouped by panel in memory. Panels and cells are
 * mapped into nested DTOs, and each cell's element type code is looked up in the catalog.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

/// <summary>
/// Loads the tenant's switchboard for a layout (all panels + cells) for the live editor. Returns null when
/// there is no current tenant or the layout has no panels yet. Tenant-scoped, soft-delete filtered.
/// </summary>
public class GetSwitchboardForEditorQueryHandler : IQueryHandler<GetSwitchboardForEditorQuery, SwitchboardEditorDto?>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IElementTypeCatalog _catalog;

    public GetSwitchboardForEditorQueryHandler(IApplicationDbContext context, ITenantService tenantService, IElementTypeCatalog catalog)
    {
        _context = context;
        _tenantService = tenantService;
        _catalog = catalog;
    }

    /// <summary>
    /// Only KeyNotFoundException is caught, so an id the catalog does not know yields an empty code
    /// instead of failing the whole query. Other exceptions still propagate. The catalog is called
    /// once per cell, with no caching here.
    /// </summary>
    private string ResolveCode(int elementTypeId)
    {
        try { return _catalog.GetById(elementTypeId).Code; }
        catch (KeyNotFoundException) { return string.Empty; }
    }

    public async Task<SwitchboardEditorDto?> HandleAsync(GetSwitchboardForEditorQuery query, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // Without a tenant id the queries cannot be scoped, so nothing is loaded.
        if (tenantId is null) return null;

        var panels = await _context.SwitchboardPanels
            .Where(p => p.LayoutId == query.LayoutId && p.OrganizationId == tenantId.Value && p.DeletedAt == null)
            .OrderBy(p => p.Index)
            .ToListAsync(cancellationToken);

        // Returning here skips the cell query entirely. Callers get the same null for "no tenant"
        // and "no panels".
        if (panels.Count == 0) return null;

        // The ids are materialized into a list so the cell query can filter with Contains in a
        // single round trip.
        var panelIds = panels.Select(p => p.Id).ToList();
        // Cells are also checked against the tenant directly, not only through their panel. No
        // ordering is applied, so cell order within a panel is whatever the database returns.
        var cells = await _context.SwitchboardCells
            .Where(c => panelIds.Contains(c.PanelId) && c.OrganizationId == tenantId.Value && c.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // For example, cells on panels A, A and B become { A: [2 cells], B: [1 cell] }.
        var cellsByPanel = cells.GroupBy(c => c.PanelId).ToDictionary(g => g.Key, g => g.ToList());

        // Panels keep their Index order. A panel with no cells gets an empty Cells list because of
        // the GetValueOrDefault ?? [] fallback.
        return new SwitchboardEditorDto
        {
            LayoutId = query.LayoutId,
            Panels = panels.Select(p => new SwitchboardPanelDto
            {
                PanelId = p.Id,
                Name = p.Name,
                Index = p.Index,
                GridWidth = p.GridWidth,
                GridHeight = p.GridHeight,
                CellSize = p.CellSize,
                Cells = (cellsByPanel.GetValueOrDefault(p.Id) ?? []).Select(c => new SwitchboardCellDto
                {
                    CellId = c.Id,
                    Col = c.Col,
                    Row = c.Row,
                    Band = c.Band,
                    Elevation = c.Elevation,
                    ZIndex = c.ZIndex,
                    ElementTypeId = c.ElementTypeId,
                    ElementTypeCode = ResolveCode(c.ElementTypeId),
                    Orientation = c.Orientation,
                    SpanWidth = c.SpanWidth,
                    SpanHeight = c.SpanHeight,
                    IsBlockSegment = c.IsBlockSegment,
                    Name = c.Name,
                    DccAddress = c.DccAddress,
                    TrackClass = c.TrackClass,
                    GraphNodeId = c.GraphNodeId,
                    GraphEdgeId = c.GraphEdgeId,
                    ConfigJson = c.ConfigJson,
                }).ToList(),
            }).ToList(),
        };
    }
}
