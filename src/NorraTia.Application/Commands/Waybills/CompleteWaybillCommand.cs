/*
 * Applies one state action to a waybill of the caller's organization. The handler resolves the
 * tenant and loads that tenant's non-deleted waybill. It then maps the requested WaybillAction to
 * the matching method on the Waybill entity and saves only after a known action has run. An
 * InvalidOperationException is returned with its own message, while other exceptions are logged
 * and hidden behind a generic message.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Waybills;

/// <summary>
/// Command to perform a state action on a waybill
/// </summary>
public class CompleteWaybillCommand : ICommand<CompleteWaybillResult>
{
    public Guid WaybillId { get; set; }
    /// <summary>
    /// Chooses which Waybill method the handler calls. Any value outside the four handled cases is
    /// rejected without saving.
    /// </summary>
    public WaybillAction Action { get; set; }
    /// <summary>
    /// Read only when Action is Cancel; every other action ignores it.
    /// </summary>
    public string? CancellationReason { get; set; }
}

/// <summary>
/// Result of completing a waybill action
/// </summary>
public class CompleteWaybillResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for completing a waybill
/// </summary>
public class CompleteWaybillCommandHandler : ICommandHandler<CompleteWaybillCommand, CompleteWaybillResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CompleteWaybillCommandHandler> _logger;

    public CompleteWaybillCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CompleteWaybillCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CompleteWaybillResult> HandleAsync(CompleteWaybillCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new CompleteWaybillResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Get waybill
            var waybill = await _context.Waybills
                .FirstOrDefaultAsync(w => w.Id == command.WaybillId && w.OrganizationId == tenantId.Value && w.DeletedAt == null, cancellationToken);

            // A missing waybill, a soft-deleted one and one from another organization all yield
            // the same message.
            if (waybill == null)
            {
                return new CompleteWaybillResult
                {
                    Success = false,
                    ErrorMessage = "Waybill not found"
                };
            }

            // Execute the action
            switch (command.Action)
            {
                case WaybillAction.MarkInTransit:
                    waybill.MarkInTransit();
                    break;
                case WaybillAction.MarkDelivered:
                    waybill.MarkDelivered();
                    break;
                case WaybillAction.CompleteCycle:
                    waybill.CompleteCycle();
                    break;
                case WaybillAction.Cancel:
                    waybill.Cancel(command.CancellationReason);
                    break;
                // An unrecognized enum value, such as an integer cast outside the defined members,
                // returns here before SaveChangesAsync, so nothing is written.
                default:
                    return new CompleteWaybillResult
                    {
                        Success = false,
                        ErrorMessage = "Invalid action"
                    };
            }

            // Writes whatever state change the chosen Waybill method made to the loaded entity. If
            // that method threw, this line is never reached.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Waybill {WaybillId} action {Action} completed",
                command.WaybillId, command.Action);

            return new CompleteWaybillResult
            {
                Success = true
            };
        }
        catch (InvalidOperationException ex)
        {
            // Returned without logging. The exception's message, raised during the action or the
            // save, reaches the caller as is.
            return new CompleteWaybillResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            // Logged with only the waybill id; the requested action is not included in this entry.
            _logger.LogError(ex, "Error completing waybill {WaybillId}", command.WaybillId);
            return new CompleteWaybillResult
            {
                Success = false,
                ErrorMessage = "An error occurred while completing the waybill"
            };
        }
    }
}
