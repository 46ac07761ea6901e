/*
 * Implements the empty-car order lifecycle for the current organization: creating an order,
 * changing its car type, quantity and notes, fulfilling it with a car card, and soft-deleting it.
 * Each command class pairs with a handler that reads the tenant from ITenantService, works through
 * IApplicationDbContext and returns an EmptyCarOrderCommandResult. Create builds the entity
 * through EmptyCarOrder.Create and adds it. The other handlers first load the order by id,
 * organization and DeletedAt == null, then call a method on it or set DeletedAt, and save. No
 * handler throws: a missing tenant, an unmatched order and any exception all become Success =
 * false with a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Paperwork;

/// <summary>
/// Shared outcome for every handler in this file. On failure, Id is left at Guid.Empty and
/// ErrorMessage holds the reason; on success, Id is the order's id and ErrorMessage stays null.
/// </summary>
public class EmptyCarOrderCommandResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CreateEmptyCarOrderCommand : ICommand<EmptyCarOrderCommandResult>
{
    public Guid LayoutId { get; set; }
    public Guid RequestingIndustryId { get; set; }
    public string CarTypeRequested { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1 when the caller does not set it. The handler forwards the value to
    /// EmptyCarOrder.Create as given, and any exception Create raises comes back as the result's
    /// ErrorMessage.
    /// </summary>
    public int Quantity { get; set; } = 1;
    public string? Notes { get; set; }
}

public class CreateEmptyCarOrderCommandHandler : ICommandHandler<CreateEmptyCarOrderCommand, EmptyCarOrderCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateEmptyCarOrderCommandHandler> _logger;

    public CreateEmptyCarOrderCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateEmptyCarOrderCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Creates and persists a new order. The tenant id supplies the organization and the command
    /// supplies the rest. The order's Id is logged and returned only after SaveChangesAsync
    /// completes.
    /// </summary>
    public async Task<EmptyCarOrderCommandResult> HandleAsync(CreateEmptyCarOrderCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new EmptyCarOrderCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // The organization comes from the tenant service, never from the command, so the new
            // order is tied to the organization of the current context.
            var order = EmptyCarOrder.Create(
                tenantId.Value,
                command.LayoutId,
                command.RequestingIndustryId,
                command.CarTypeRequested,
                command.Quantity,
                command.Notes);

            // Add only tracks the order; the insert happens in SaveChangesAsync. If the save
            // throws, the catch returns failure and the information log below is never written.
            _context.EmptyCarOrders.Add(order);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Created EmptyCarOrder {Id} on layout {LayoutId}", order.Id, command.LayoutId);
            return new EmptyCarOrderCommandResult { Success = true, Id = order.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating EmptyCarOrder on layout {LayoutId}", command.LayoutId);
            return new EmptyCarOrderCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

/// <summary>
/// Replacement values for an existing order. All three fields go to Update together, so a caller
/// that omits Notes sends null and one that omits Quantity sends 1.
/// </summary>
public class UpdateEmptyCarOrderCommand : ICommand<EmptyCarOrderCommandResult>
{
    public Guid Id { get; set; }
    public string CarTypeRequested { get; set; } = string.Empty;
    public int Quantity { get; set; } = 1;
    public string? Notes { get; set; }
}

public class UpdateEmptyCarOrderCommandHandler : ICommandHandler<UpdateEmptyCarOrderCommand, EmptyCarOrderCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateEmptyCarOrderCommandHandler> _logger;

    public UpdateEmptyCarOrderCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateEmptyCarOrderCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<EmptyCarOrderCommandResult> HandleAsync(UpdateEmptyCarOrderCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new EmptyCarOrderCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Matches only a live order of the current organization. An id from another
            // organization, or one already soft-deleted, gives null and the "Empty-car order not
            // found" result.
            var order = await _context.EmptyCarOrders
                .FirstOrDefaultAsync(o => o.Id == command.Id
                                          && o.OrganizationId == tenantId.Value
                                          && o.DeletedAt == null,
                    cancellationToken);

            if (order == null)
            {
                return new EmptyCarOrderCommandResult { Success = false, ErrorMessage = "Empty-car order not found" };
            }

            // Changes the tracked entity in memory; the SaveChangesAsync that follows writes those
            // changes.
            order.Update(command.CarTypeRequested, command.Quantity, command.Notes);
            await _context.SaveChangesAsync(cancellationToken);

            return new EmptyCarOrderCommandResult { Success = true, Id = order.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating EmptyCarOrder {Id}", command.Id);
            return new EmptyCarOrderCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

public class FulfillEmptyCarOrderCommand : ICommand<EmptyCarOrderCommandResult>
{
    public Guid Id { get; set; }
    /// <summary>
    /// Passed to the order's Fulfill method exactly as received.
    /// </summary>
    public Guid CarCardId { get; set; }
}

public class FulfillEmptyCarOrderCommandHandler : ICommandHandler<FulfillEmptyCarOrderCommand, EmptyCarOrderCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<FulfillEmptyCarOrderCommandHandler> _logger;

    public FulfillEmptyCarOrderCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<FulfillEmptyCarOrderCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<EmptyCarOrderCommandResult> HandleAsync(FulfillEmptyCarOrderCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new EmptyCarOrderCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            var order = await _context.EmptyCarOrders
                .FirstOrDefaultAsync(o => o.Id == command.Id
                                          && o.OrganizationId == tenantId.Value
                                          && o.DeletedAt == null,
                    cancellationToken);

            if (order == null)
            {
                return new EmptyCarOrderCommandResult { Success = false, ErrorMessage = "Empty-car order not found" };
            }

            // Any exception from Fulfill jumps to the catch block, so SaveChangesAsync is skipped
            // and nothing is written.
            order.Fulfill(command.CarCardId);
            await _context.SaveChangesAsync(cancellationToken);

            return new EmptyCarOrderCommandResult { Success = true, Id = order.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fulfilling EmptyCarOrder {Id}", command.Id);
            return new EmptyCarOrderCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}

/// <summary>
/// Carries only the id; the handler marks the order deleted by stamping DeletedAt instead of
/// removing the row.
/// </summary>
public class DeleteEmptyCarOrderCommand : ICommand<EmptyCarOrderCommandResult>
{
    public Guid Id { get; set; }
}

public class DeleteEmptyCarOrderCommandHandler : ICommandHandler<DeleteEmptyCarOrderCommand, EmptyCarOrderCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteEmptyCarOrderCommandHandler> _logger;

    public DeleteEmptyCarOrderCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteEmptyCarOrderCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<EmptyCarOrderCommandResult> HandleAsync(DeleteEmptyCarOrderCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new EmptyCarOrderCommandResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // The DeletedAt == null filter makes a repeat delete of the same id return "not found"
            // instead of overwriting the first timestamp.
            var order = await _context.EmptyCarOrders
                .FirstOrDefaultAsync(o => o.Id == command.Id
                                          && o.OrganizationId == tenantId.Value
                                          && o.DeletedAt == null,
                    cancellationToken);

            if (order == null)
            {
                return new EmptyCarOrderCommandResult { Success = false, ErrorMessage = "Empty-car order not found" };
            }

            // Soft delete
            order.DeletedAt = DateTime.UtcNow;
            // Saves the DeletedAt stamp; after this, the update, fulfill and delete lookups in
            // this file no longer find the order.
            await _context.SaveChangesAsync(cancellationToken);

            return new EmptyCarOrderCommandResult { Success = true, Id = order.Id };
        }
        catch (Exception ex)
        {
            // Logs the failure with the order id, then returns the message as a failure result.
            _logger.LogError(ex, "Error deleting EmptyCarOrder {Id}", command.Id);
            return new EmptyCarOrderCommandResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}
