/*
 * Sets or clears what a panel item is bound to. A bound target can be a turnout, a sensor, a block
 * or a signal. The handler loads the item within the current organization, skipping soft-deleted
 * items. It then rejects requests naming more than one target and applies the matching domain
 * method on the item. Finally it persists the change with SaveChangesAsync. Failures are returned
 * as results with Success false instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// At most one of the four Bound*Id values may be non-null. If all four are null, the item's
/// bindings are cleared rather than left unchanged.
/// </summary>
public class BindPanelItemCommand : ICommand<BindPanelItemResult>
{
    public Guid ItemId { get; set; }
    public Guid? BoundTurnoutId { get; set; }
    public Guid? BoundSensorId { get; set; }
    public Guid? BoundBlockId { get; set; }
    public Guid? BoundSignalId { get; set; }
}

/// <summary>
/// The result carries only a success flag and an error message; it has no id because the item
/// already exists.
/// </summary>
public class BindPanelItemResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class BindPanelItemCommandHandler : ICommandHandler<BindPanelItemCommand, BindPanelItemResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<BindPanelItemCommandHandler> _logger;

    public BindPanelItemCommandHandler(IApplicationDbContext context, ITenantService tenantService, ILogger<BindPanelItemCommandHandler> logger)
    { _context = context; _tenantService = tenantService; _logger = logger; }

    public async Task<BindPanelItemResult> HandleAsync(BindPanelItemCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue) return new BindPanelItemResult { Success = false, ErrorMessage = "Organization context not found" };

            // The item lookup runs before the binding count is checked. An unknown item therefore
            // reports "Panel item not found" even when the request also sets several targets.
            var item = await _context.PanelItems.FirstOrDefaultAsync(i => i.Id == command.ItemId && i.OrganizationId == tenantId.Value && i.DeletedAt == null, cancellationToken);
            if (item is null) return new BindPanelItemResult { Success = false, ErrorMessage = "Panel item not found" };

            // Enforce single binding type
            var bindingCount = (command.BoundTurnoutId.HasValue ? 1 : 0) + (command.BoundSensorId.HasValue ? 1 : 0) + (command.BoundBlockId.HasValue ? 1 : 0) + (command.BoundSignalId.HasValue ? 1 : 0);
            // For example, a turnout id plus a sensor id gives a count of 2. That is rejected
            // here, before the item is modified or anything is saved.
            if (bindingCount > 1) return new BindPanelItemResult { Success = false, ErrorMessage = "Only one binding type can be set at a time" };

            // A count of 0 clears the bindings. Otherwise exactly one HasValue branch below is
            // true, so exactly one Bind method runs.
            if (bindingCount == 0) item.ClearBindings();
            else if (command.BoundTurnoutId.HasValue) item.BindToTurnout(command.BoundTurnoutId.Value);
            else if (command.BoundSensorId.HasValue) item.BindToSensor(command.BoundSensorId.Value);
            else if (command.BoundBlockId.HasValue) item.BindToBlock(command.BoundBlockId.Value);
            else if (command.BoundSignalId.HasValue) item.BindToSignal(command.BoundSignalId.Value);

            // The single save persists whichever change the domain method made to the loaded item.
            await _context.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Updated binding for panel item {ItemId} in organization {OrganizationId}", command.ItemId, tenantId.Value);
            return new BindPanelItemResult { Success = true };
        }
        catch (Exception ex)
        {
            // Any exception is logged with the item id and replaced by a generic message.
            _logger.LogError(ex, "Error binding panel item {ItemId}", command.ItemId);
            return new BindPanelItemResult { Success = false, ErrorMessage = "An error occurred while binding the panel item" };
        }
    }
}
