/*
 * Updates the position, size, layering, label, flags and click behaviour of one panel item in the
 * current tenant. The item is looked up by id within the tenant's organization, excluding
 * soft-deleted items, and every command field is handed to the item's Update before one save. A
 * missing tenant, a missing item or an exception gives Success false with a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.SharedKernel;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// Carries the item's full state. All values go to Update, so a caller must resend the fields it
/// leaves unchanged.
/// </summary>
public class UpdatePanelItemCommand : ICommand<UpdatePanelItemResult>
{
    public System.Guid ItemId { get; set; }
    public decimal X { get; set; }
    public decimal Y { get; set; }
    public decimal Width { get; set; }
    public decimal Height { get; set; }
    public decimal Rotation { get; set; }
    public int ZIndex { get; set; }
    /// <summary>
    /// Nullable; null is passed to Update as is.
    /// </summary>
    public System.Guid? PanelLayerId { get; set; }
    public string? Label { get; set; }
    public bool IsLocked { get; set; }
    /// <summary>
    /// Defaults to true, while IsLocked defaults to false, when the caller omits them.
    /// </summary>
    public bool IsVisible { get; set; } = true;
    public string? VisualPropertiesJson { get; set; }
    public string? OnClickAction { get; set; }
    public string? OnClickParametersJson { get; set; }
}

public class UpdatePanelItemResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdatePanelItemCommandHandler : ICommandHandler<UpdatePanelItemCommand, UpdatePanelItemResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdatePanelItemCommandHandler> _logger;

    public UpdatePanelItemCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdatePanelItemCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdatePanelItemResult> HandleAsync(UpdatePanelItemCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdatePanelItemResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Scoped by the item's own OrganizationId; the panel that owns it is not loaded or
            // checked.
            var item = await _context.PanelItems
                .FirstOrDefaultAsync(i => i.Id == command.ItemId && i.OrganizationId == tenantId.Value && i.DeletedAt == null, cancellationToken);

            if (item == null)
            {
                return new UpdatePanelItemResult { Success = false, ErrorMessage = "Panel item not found" };
            }

            // All thirteen values go straight to Update with no range checks in this handler, so a
            // negative Width, for example, reaches the entity unchanged.
            item.Update(
                command.X,
                command.Y,
                command.Width,
                command.Height,
                command.Rotation,
                command.ZIndex,
                command.PanelLayerId,
                command.Label,
                command.IsLocked,
                command.IsVisible,
                command.VisualPropertiesJson,
                command.OnClickAction,
                command.OnClickParametersJson);

            // The single save that writes the item's new state.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated panel item {ItemId} in organization {OrganizationId}",
                command.ItemId, tenantId.Value);

            return new UpdatePanelItemResult { Success = true };
        }
        catch (System.Exception ex)
        {
            // Any exception from lookup, Update or save is logged with the item id and returned as
            // a generic failure.
            _logger.LogError(ex, "Error updating panel item {ItemId}", command.ItemId);
            return new UpdatePanelItemResult { Success = false, ErrorMessage = "An error occurred while updating the panel item" };
        }
    }
}
