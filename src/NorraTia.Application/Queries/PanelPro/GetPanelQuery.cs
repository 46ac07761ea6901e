/*
 * Loads one panel of the current organization together with its items and layers, producing the
 * detail DTO that carries the whole panel. The handler checks for a tenant id, then filters the
 * panel by id, organization and DeletedAt. Filtered child collections and counts are nested inside
 * the same Select. Item lists, layer lists and counts therefore all come from one LINQ query
 * rather than from separate lookups. A missing tenant, a missing panel and any exception are all
 * returned as failure results.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.PanelPro;

/// <summary>
/// Get panel with full details including items and layers
/// </summary>
public class GetPanelQuery : IQuery<GetPanelResult>
{
    /// <summary>
    /// Compared with the panel's Id, not with its PublicId.
    /// </summary>
    public Guid PanelId { get; set; }
}

public class GetPanelResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Null unless Success is true; when it is set, it carries both the item list and the layer
    /// list.
    /// </summary>
    public PanelDefinitionDetailDto? Panel { get; set; }
    public string? ErrorMessage { get; set; }
}

public class GetPanelQueryHandler : IQueryHandler<GetPanelQuery, GetPanelResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetPanelQueryHandler> _logger;

    public GetPanelQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetPanelQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetPanelResult> HandleAsync(
        GetPanelQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new GetPanelResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Each child collection and count is filtered to rows without a DeletedAt value, and
            // ItemCount uses the same filter as Items, so the two agree. Items include those of
            // every layer and are not sorted here; each one carries PanelLayerId and ZIndex for
            // grouping and ordering. Layers are ordered by ascending SortOrder, and each layer's
            // ItemCount counts only that layer's items that have no DeletedAt value.
            var panel = await _context.PanelDefinitions
                .Where(p => p.Id == query.PanelId
                    && p.OrganizationId == tenantId.Value
                    && p.DeletedAt == null)
                .Select(p => new PanelDefinitionDetailDto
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
                    CreatedAt = p.CreatedAt,
                    Items = p.Items.Where(i => i.DeletedAt == null).Select(i => new PanelItemDto
                    {
                        Id = i.Id,
                        PanelDefinitionId = i.PanelDefinitionId,
                        ItemType = i.PanelItemType,
                        PanelLayerId = i.PanelLayerId,
                        X = i.X,
                        Y = i.Y,
                        Width = i.Width,
                        Height = i.Height,
                        Rotation = i.Rotation,
                        ZIndex = i.ZIndex,
                        BoundTurnoutId = i.BoundTurnoutId,
                        BoundSensorId = i.BoundSensorId,
                        BoundBlockId = i.BoundBlockId,
                        BoundSignalId = i.BoundSignalId,
                        VisualPropertiesJson = i.VisualPropertiesJson,
                        Label = i.Label,
                        IsLocked = i.IsLocked,
                        IsVisible = i.IsVisible,
                        OnClickAction = i.OnClickAction,
                        OnClickParametersJson = i.OnClickParametersJson
                    }).ToList(),
                    Layers = p.Layers.Where(l => l.DeletedAt == null).OrderBy(l => l.SortOrder).Select(l => new PanelLayerDto
                    {
                        Id = l.Id,
                        PanelDefinitionId = l.PanelDefinitionId,
                        Name = l.Name,
                        SortOrder = l.SortOrder,
                        IsVisible = l.IsVisible,
                        IsLocked = l.IsLocked,
                        Opacity = l.Opacity,
                        ItemCount = l.Items.Count(i => i.DeletedAt == null)
                    }).ToList()
                })
                .FirstOrDefaultAsync(cancellationToken);

            // A panel owned by another organization, or one with a DeletedAt value, lands here
            // exactly like an unknown id.
            if (panel == null)
            {
                return new GetPanelResult { Success = false, ErrorMessage = "Panel not found" };
            }

            return new GetPanelResult
            {
                Success = true,
                Panel = panel
            };
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged with the panel id and turned into a
            // generic failure result.
            _logger.LogError(ex, "Error getting panel {PanelId}", query.PanelId);
            return new GetPanelResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving the panel"
            };
        }
    }
}
