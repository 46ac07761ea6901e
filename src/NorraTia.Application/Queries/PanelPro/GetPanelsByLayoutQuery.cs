/*
 * Lists the panels of one layout for the current organization as summary DTOs, ordered for
 * display. After the tenant check, the handler runs one query filtered by layout, organization and
 * DeletedAt. Per-panel item and layer counts are computed inside the projection. The list is
 * wrapped in a result, and any failure comes back with Success false and a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.PanelPro;

/// <summary>
/// Query to get all panels for a layout
/// </summary>
public class GetPanelsByLayoutQuery : IQuery<GetPanelsByLayoutResult>
{
    public Guid LayoutId { get; set; }
}

public class GetPanelsByLayoutResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Starts as an empty list, so it is never null, even on failure.
    /// </summary>
    public List<PanelDefinitionDto> Panels { get; set; } = new();
    public string? ErrorMessage { get; set; }
}

public class GetPanelsByLayoutQueryHandler : IQueryHandler<GetPanelsByLayoutQuery, GetPanelsByLayoutResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetPanelsByLayoutQueryHandler> _logger;

    public GetPanelsByLayoutQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetPanelsByLayoutQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetPanelsByLayoutResult> HandleAsync(
        GetPanelsByLayoutQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new GetPanelsByLayoutResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Sorting uses SortOrder first and Name for ties: sort orders 2 "Yard", 1 "Main" and 1
            // "Depot" come back as Depot, Main, Yard. Counts exclude items and layers with a
            // DeletedAt value, matching the single-panel query, but no Items or Layers lists are
            // loaded.
            var panels = await _context.PanelDefinitions
                .Where(p => p.LayoutId == query.LayoutId
                    && p.OrganizationId == tenantId.Value
                    && p.DeletedAt == null)
                .OrderBy(p => p.SortOrder)
                .ThenBy(p => p.Name)
                .Select(p => new PanelDefinitionDto
                {
                    Id = p.Id,
                    PublicId = p.PublicId,
                    LayoutId = p.LayoutId,
                    Name = p.Name,
                    Description = p.Description,
                    PanelType = p.PanelType,
                    CanvasWidth = p.CanvasWidth,
                    CanvasHeight = p.CanvasHeight,
                    BackgroundColor = p.BackgroundColor,
                    BackgroundImageUrl = p.BackgroundImageUrl,
                    GridSize = p.GridSize,
                    SnapToGrid = p.SnapToGrid,
                    ShowGrid = p.ShowGrid,
                    SortOrder = p.SortOrder,
                    IsDefault = p.IsDefault,
                    ItemCount = p.Items.Count(i => i.DeletedAt == null),
                    LayerCount = p.Layers.Count(l => l.DeletedAt == null),
                    CreatedAt = p.CreatedAt
                })
                .ToListAsync(cancellationToken);

            // An unknown layout, or one belonging to another organization, gives Success with an
            // empty list.
            return new GetPanelsByLayoutResult
            {
                Success = true,
                Panels = panels
            };
        }
        catch (Exception ex)
        {
            // Cancellation through the token is caught here as well and reported as a failure with
            // a generic message.
            _logger.LogError(ex, "Error getting panels for layout {LayoutId}", query.LayoutId);
            return new GetPanelsByLayoutResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving panels"
            };
        }
    }
}
