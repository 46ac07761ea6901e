/*
 * Adds one item to an existing panel of the caller's organization and reports either the new
 * item's id or an error message, without throwing. The handler reads the tenant from the tenant
 * service and confirms the panel belongs to that tenant and has no DeletedAt value. It then builds
 * the item through PanelItem.Create and its setters, and stores it with a single Add followed by
 * SaveChangesAsync. Every failure path, including exceptions, ends in a result with Success false.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.Domain.Enums.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// Command for adding an item to a PanelPro panel
/// </summary>
public class AddPanelItemCommand : ICommand<AddPanelItemResult>
{
    public Guid PanelId { get; set; }
    public PanelItemType ItemType { get; set; }
    public decimal X { get; set; }
    public decimal Y { get; set; }
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    public Guid? LayerId { get; set; }
    /// <summary>
    /// The handler applies at most one binding, taking the first non-null id in the order turnout,
    /// sensor, block, signal; a command with both BoundSensorId and BoundSignalId set binds only
    /// the sensor.
    /// </summary>
    public Guid? BoundTurnoutId { get; set; }
    public Guid? BoundSensorId { get; set; }
    public Guid? BoundBlockId { get; set; }
    public Guid? BoundSignalId { get; set; }
    public string? VisualPropertiesJson { get; set; }
    public string? Label { get; set; }
}

/// <summary>
/// Result of adding an item
/// </summary>
public class AddPanelItemResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Set only on success; failed results leave it at Guid.Empty.
    /// </summary>
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for AddPanelItemCommand
/// </summary>
public class AddPanelItemCommandHandler : ICommandHandler<AddPanelItemCommand, AddPanelItemResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<AddPanelItemCommandHandler> _logger;

    public AddPanelItemCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<AddPanelItemCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<AddPanelItemResult> HandleAsync(
        AddPanelItemCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The organization id comes from the tenant service, never from the command, so the
            // panel check and the new item both use the caller's organization.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new AddPanelItemResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Verify panel exists and belongs to organization
            var panelExists = await _context.PanelDefinitions
                .AnyAsync(p => p.Id == command.PanelId && p.OrganizationId == tenantId.Value && p.DeletedAt == null, cancellationToken);

            // A panel owned by another organization, or one with DeletedAt set, gives the same
            // "Panel not found" result as an id that does not exist.
            if (!panelExists)
            {
                return new AddPanelItemResult
                {
                    Success = false,
                    ErrorMessage = "Panel not found"
                };
            }

            // Create and add item
            var item = PanelItem.Create(
                command.PanelId,
                tenantId.Value,
                command.ItemType,
                command.X,
                command.Y,
                command.Width,
                command.Height);

            // Skipped when LayerId is null; otherwise the layer id is passed to the item as given.
            if (command.LayerId.HasValue)
            {
                item.SetLayer(command.LayerId.Value);
            }

            // Apply bindings
            if (command.BoundTurnoutId.HasValue)
            {
                item.BindToTurnout(command.BoundTurnoutId.Value);
            }
            else if (command.BoundSensorId.HasValue)
            {
                item.BindToSensor(command.BoundSensorId.Value);
            }
            else if (command.BoundBlockId.HasValue)
            {
                item.BindToBlock(command.BoundBlockId.Value);
            }
            else if (command.BoundSignalId.HasValue)
            {
                item.BindToSignal(command.BoundSignalId.Value);
            }

            // Null means leave unset, but an empty string is not null and is still passed to the
            // setter; the same holds for Label below.
            if (command.VisualPropertiesJson != null)
            {
                item.SetVisualProperties(command.VisualPropertiesJson);
            }

            if (command.Label != null)
            {
                item.SetLabel(command.Label);
            }

            // Add only tracks the item, and nothing is written until SaveChangesAsync completes.
            _context.PanelItems.Add(item);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Added {ItemType} item {ItemId} to panel {PanelId} in organization {OrganizationId}",
                command.ItemType,
                item.Id,
                command.PanelId,
                tenantId.Value);

            return new AddPanelItemResult
            {
                Success = true,
                Id = item.Id
            };
        }
        catch (Exception ex)
        {
            // Any exception, including OperationCanceledException from the token, is logged with
            // its details and turned into a fixed generic message, so the exception text never
            // reaches the caller.
            _logger.LogError(ex, "Error adding item to panel {PanelId}", command.PanelId);
            return new AddPanelItemResult
            {
                Success = false,
                ErrorMessage = "An error occurred while adding the panel item"
            };
        }
    }
}
