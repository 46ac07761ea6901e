using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// Command to reorder panel layers (change z-order)
/// </summary>
public class ReorderPanelLayersCommand : ICommand<ReorderPanelLayersResult>
{
    /// <summary>
    /// The ID of the panel containing these layers
    /// </summary>
    public Guid PanelId { get; set; }

    /// <summary>
    /// The new order of layer IDs (first = bottom, last = top)
    /// </summary>
    public List<Guid> LayerIds { get; set; } = new();
}

/// <summary>
/// Result of reordering panel layers
/// </summary>
public class ReorderPanelLayersResult
{
    /// <summary>
    /// Whether the reorder was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if reorder failed
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for reordering panel layers
/// </summary>
public class ReorderPanelLayersCommandHandler : ICommandHandler<ReorderPanelLayersCommand, ReorderPanelLayersResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<ReorderPanelLayersCommandHandler> _logger;

    public ReorderPanelLayersCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<ReorderPanelLayersCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<ReorderPanelLayersResult> HandleAsync(ReorderPanelLayersCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Automatically get organization (tenant) ID from authenticated user context
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new ReorderPanelLayersResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // An empty list would save nothing, so it is rejected before any database work.
            if (command.LayerIds.Count == 0)
            {
                return new ReorderPanelLayersResult
                {
                    Success = false,
                    ErrorMessage = "Layer IDs are required"
                };
            }

            // Verify panel exists and belongs to organization
            var panelExists = await _context.PanelDefinitions
                .AnyAsync(p => p.Id == command.PanelId && p.OrganizationId == tenantId.Value && p.DeletedAt == null, cancellationToken);

            // The panel check stops one organisation from touching layers through another
            // organisation's panel ID.
            if (!panelExists)
            {
                return new ReorderPanelLayersResult
                {
                    Success = false,
                    ErrorMessage = "Panel not found"
                };
            }

            // Get all layers for this panel
            var layers = await _context.PanelLayers
                .Where(l => l.PanelDefinitionId == command.PanelId && l.OrganizationId == tenantId.Value && l.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // Update sort order based on the new order
            for (int i = 0; i < command.LayerIds.Count; i++)
            {
                // IDs not among this panel's live layers are skipped silently. Sort order is the
                // list index, so with a list of [B, A] B gets 0 and A gets 1; layers left out of
                // the list keep their old order and may tie with new ones.
                var layer = layers.FirstOrDefault(l => l.Id == command.LayerIds[i]);
                if (layer != null)
                {
                    layer.SetSortOrder(i);
                }
            }

            await _context.SaveChangesAsync(cancellationToken);

            // The count logged is the number of IDs sent, which can exceed the layers actually
            // updated.
            _logger.LogInformation(
                "Reordered {Count} layers in panel {PanelId} in organization {OrganizationId}",
                command.LayerIds.Count, command.PanelId, tenantId.Value);

            return new ReorderPanelLayersResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reordering layers in panel {PanelId}", command.PanelId);
            return new ReorderPanelLayersResult
            {
                Success = false,
                ErrorMessage = "An error occurred while reordering panel layers"
            };
        }
    }
}
