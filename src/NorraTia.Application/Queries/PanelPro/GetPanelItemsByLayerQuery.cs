/*
 * Fetches the items placed on one layer of one panel, scoped to the current organization, and
 * returns them as DTOs in drawing order. The handler checks for a tenant id, then runs one query
 * that must match panel, layer, organization and an empty DeletedAt. It sorts by ZIndex and
 * projects each item inside the query. Every failure becomes a result with Success false and a
 * message instead of an exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.PanelPro;

/// <summary>
/// Get items for a specific layer
/// </summary>
public class GetPanelItemsByLayerQuery : IQuery<GetPanelItemsByLayerResult>
{
    public Guid PanelId { get; set; }
    /// <summary>
    /// Both ids must match the same item, so a layer id that belongs to a different panel than
    /// PanelId matches no items.
    /// </summary>
    public Guid LayerId { get; set; }
}

public class GetPanelItemsByLayerResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Empty rather than null on failure, since it starts as a new list.
    /// </summary>
    public List<PanelItemDto> Items { get; set; } = new();
    public string? ErrorMessage { get; set; }
}

public class GetPanelItemsByLayerQueryHandler : IQueryHandler<GetPanelItemsByLayerQuery, GetPanelItemsByLayerResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<GetPanelItemsByLayerQueryHandler> _logger;

    public GetPanelItemsByLayerQueryHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<GetPanelItemsByLayerQueryHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<GetPanelItemsByLayerResult> HandleAsync(
        GetPanelItemsByLayerQuery query,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new GetPanelItemsByLayerResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Ordering is ascending, so the lowest ZIndex comes first, and items with equal ZIndex
            // have no set order between them. No match is not an error here: a wrong panel or
            // layer id, or one from another organization, gives Success with an empty list.
            var items = await _context.PanelItems
                .Where(i => i.PanelDefinitionId == query.PanelId
                    && i.PanelLayerId == query.LayerId
                    && i.OrganizationId == tenantId.Value
                    && i.DeletedAt == null)
                .OrderBy(i => i.ZIndex)
                .Select(i => new PanelItemDto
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
                })
                .ToListAsync(cancellationToken);

            // The list may be empty; Success only means the query ran without an exception.
            return new GetPanelItemsByLayerResult
            {
                Success = true,
                Items = items
            };
        }
        catch (Exception ex)
        {
            // Both ids are logged so the failing lookup can be traced, while the caller sees only
            // a generic message; cancellation is reported the same way.
            _logger.LogError(ex, "Error getting items for panel {PanelId} layer {LayerId}", query.PanelId, query.LayerId);
            return new GetPanelItemsByLayerResult
            {
                Success = false,
                ErrorMessage = "An error occurred while retrieving panel items"
            };
        }
    }
}
