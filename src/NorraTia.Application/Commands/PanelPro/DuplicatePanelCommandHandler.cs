/*
 * Copies a panel of the current organization, with its layers and items that are not soft-deleted,
 * into a new panel under a name the caller supplies. HandleAsync checks the tenant and the name,
 * then loads the source panel with filtered includes and builds the new panel. It copies the
 * layers next, recording each old-to-new layer ID pair, so that copied items can be attached to
 * the copied layers. All new entities are added to the context and written by one SaveChangesAsync
 * call, and every failure comes back as a result with Success false.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// Handler for duplicating a panel
/// </summary>
public class DuplicatePanelCommandHandler : ICommandHandler<DuplicatePanelCommand, DuplicatePanelResult>
{
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Supplies the current organization ID; the source query and every new panel, layer and item
    /// use it.
    /// </summary>
    private readonly ITenantService _tenantService;
    private readonly ILogger<DuplicatePanelCommandHandler> _logger;

    public DuplicatePanelCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DuplicatePanelCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Never throws: each failed check and any exception give Success false with a message, and
    /// only a completed save gives Success true with the new panel's Id.
    /// </summary>
    public async Task<DuplicatePanelResult> HandleAsync(DuplicatePanelCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Automatically get organization (tenant) ID from authenticated user context
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new DuplicatePanelResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Validate required fields
            if (string.IsNullOrWhiteSpace(command.NewName))
            {
                // A name of only spaces fails here; a valid name is trimmed before use, so "  Yard
                // " becomes "Yard".
                return new DuplicatePanelResult
                {
                    Success = false,
                    ErrorMessage = "New panel name is required"
                };
            }

            // Get the source panel with its layers and items
            var sourcePanel = await _context.PanelDefinitions
                .Include(p => p.Layers.Where(l => l.DeletedAt == null))
                .Include(p => p.Items.Where(i => i.DeletedAt == null))
                .FirstOrDefaultAsync(p => p.Id == command.PanelId && p.OrganizationId == tenantId.Value && p.DeletedAt == null, cancellationToken);

            // Null covers a wrong ID, a soft-deleted panel and a panel of another organization, so
            // the caller cannot tell these cases apart.
            if (sourcePanel == null)
            {
                return new DuplicatePanelResult
                {
                    Success = false,
                    ErrorMessage = "Panel not found"
                };
            }

            // Create new panel with Create factory method
            var newPanel = PanelDefinition.Create(
                sourcePanel.LayoutId,
                tenantId.Value,
                command.NewName.Trim(),
                sourcePanel.PanelType,
                sourcePanel.CanvasWidth,
                sourcePanel.CanvasHeight);

            // Copy additional properties via Update
            newPanel.Update(
                command.NewName.Trim(),
                sourcePanel.Description,
                sourcePanel.BackgroundColor,
                sourcePanel.GridSize,
                sourcePanel.SnapToGrid,
                sourcePanel.ShowGrid);

            // Adding only marks the panel for insert; nothing reaches the database until
            // SaveChangesAsync below.
            _context.PanelDefinitions.Add(newPanel);

            // Create a mapping for layer IDs (old ID -> new ID)
            var layerIdMapping = new Dictionary<Guid, Guid>();

            // Duplicate layers in order
            // Each layer keeps its source SortOrder, so gaps or duplicates in the source order are
            // copied as they are. The copy's ID is known before saving because layers created here
            // reference newPanel.Id.
            foreach (var sourceLayer in sourcePanel.Layers.OrderBy(l => l.SortOrder).ToList())
            {
                var newLayer = PanelLayer.Create(
                    newPanel.Id,
                    tenantId.Value,
                    sourceLayer.Name,
                    sourceLayer.SortOrder);

                // Items are attached through this map, so it must hold every copied layer before
                // the item loop starts.
                layerIdMapping[sourceLayer.Id] = newLayer.Id;
                _context.PanelLayers.Add(newLayer);
            }

            // Duplicate items with layer mapping
            foreach (var sourceItem in sourcePanel.Items)
            {
                // Items are copied in the order the include returns them. Position, size, rotation
                // and z-index are copied as they are. Of the bindings, turnout, sensor, block and
                // signal are checked in that order, and only the first one set is copied.
                var newItem = PanelItem.Create(
                    newPanel.Id,
                    tenantId.Value,
                    sourceItem.PanelItemType,
                    sourceItem.X,     sourceItem.Y,     sourceItem.Width,
                    sourceItem.Height);

                // Set layer if the source item had one and we mapped it
                if (sourceItem.PanelLayerId.HasValue && layerIdMapping.ContainsKey(sourceItem.PanelLayerId.Value))
                {
                    // The map holds only the layers that were loaded, so an item whose source
                    // layer is soft-deleted gets no layer in the copy.
                    newItem.SetLayer(layerIdMapping[sourceItem.PanelLayerId.Value]);
                }

                // Copy visual properties
                newItem.Rotate(sourceItem.Rotation);
                newItem.SetZIndex(sourceItem.ZIndex);

                // Copy bindings
                if (sourceItem.BoundTurnoutId.HasValue)
                    newItem.BindToTurnout(sourceItem.BoundTurnoutId.Value);
                else if (sourceItem.BoundSensorId.HasValue)
                    newItem.BindToSensor(sourceItem.BoundSensorId.Value);
                else if (sourceItem.BoundBlockId.HasValue)
                    newItem.BindToBlock(sourceItem.BoundBlockId.Value);
                else if (sourceItem.BoundSignalId.HasValue)
                    newItem.BindToSignal(sourceItem.BoundSignalId.Value);

                // Copy properties
                if (sourceItem.VisualPropertiesJson != null)
                    newItem.SetVisualProperties(sourceItem.VisualPropertiesJson);

                if (sourceItem.Label != null)
                    newItem.SetLabel(sourceItem.Label);

                if (sourceItem.IsLocked)
                    newItem.Lock();

                // Visibility and lock are changed only for a hidden or locked source item; other
                // items keep what PanelItem.Create gives them.
                if (!sourceItem.IsVisible)
                    newItem.SetVisibility(false);

                // The click parameters JSON is copied only together with a click action.
                if (sourceItem.OnClickAction != null)
                    newItem.SetClickAction(sourceItem.OnClickAction, sourceItem.OnClickParametersJson);

                _context.PanelItems.Add(newItem);
            }

            // One save writes the panel, its layers and its items; if it throws, the catch returns
            // a failure with no Id.
            await _context.SaveChangesAsync(cancellationToken);

            // The counts come from the filtered includes, so they count only non-deleted layers
            // and items. The name is logged as sent, before trimming.
            _logger.LogInformation(
                "Duplicated panel {SourcePanelId} as {NewPanelId} '{Name}' with {LayerCount} layers and {ItemCount} items in organization {OrganizationId}",
                command.PanelId, newPanel.Id, command.NewName, sourcePanel.Layers.Count, sourcePanel.Items.Count, tenantId.Value);

            return new DuplicatePanelResult
            {
                Success = true,
                Id = newPanel.Id
            };
        }
        catch (Exception ex)
        {
            // Catches every exception, cancellation included, and logs it with the source panel
            // ID; the caller gets only a fixed message.
            _logger.LogError(ex, "Error duplicating panel {PanelId}", command.PanelId);
            return new DuplicatePanelResult
            {
                Success = false,
                ErrorMessage = "An error occurred while duplicating the panel"
            };
        }
    }
}
