/*
 * Assigns a piece of rolling stock to an existing waybill for the caller's organization. The
 * handler reads the tenant from ITenantService and loads the waybill and the rolling stock for
 * that tenant, skipping soft-deleted rows. It then lets the waybill entity record the assignment
 * and saves. Failures, including caught exceptions, come back as an AssignCarToWaybillResult
 * instead of being thrown.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Waybills;

/// <summary>
/// Command to assign a car to a waybill
/// </summary>
public class AssignCarToWaybillCommand : ICommand<AssignCarToWaybillResult>
{
    public Guid WaybillId { get; set; }
    public Guid RollingStockId { get; set; }
    /// <summary>
    /// Optional; it is passed to AssignCar unchanged, and the handler does no lookup on it.
    /// </summary>
    public Guid? EquipmentAssignmentId { get; set; }
}

/// <summary>
/// Result of assigning a car to a waybill
/// </summary>
public class AssignCarToWaybillResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Set only when Success is false. It holds either a fixed message from the handler or the
    /// message of a caught InvalidOperationException.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for assigning a car to a waybill
/// </summary>
public class AssignCarToWaybillCommandHandler : ICommandHandler<AssignCarToWaybillCommand, AssignCarToWaybillResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<AssignCarToWaybillCommandHandler> _logger;

    public AssignCarToWaybillCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<AssignCarToWaybillCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<AssignCarToWaybillResult> HandleAsync(AssignCarToWaybillCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Every lookup below filters on the tenant, so without one the handler returns before
            // running any query.
            if (!tenantId.HasValue)
            {
                return new AssignCarToWaybillResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Validate waybill exists and belongs to organization
            var waybill = await _context.Waybills
                .FirstOrDefaultAsync(w => w.Id == command.WaybillId && w.OrganizationId == tenantId.Value && w.DeletedAt == null, cancellationToken);

            // A missing waybill, a soft-deleted one and one owned by another organization all give
            // the same message, so the caller cannot tell these cases apart.
            if (waybill == null)
            {
                return new AssignCarToWaybillResult
                {
                    Success = false,
                    ErrorMessage = "Waybill not found"
                };
            }

            // Validate rolling stock exists and belongs to organization
            var rollingStock = await _context.RollingStocks
                .FirstOrDefaultAsync(r => r.Id == command.RollingStockId && r.OrganizationId == tenantId.Value && r.DeletedAt == null, cancellationToken);

            if (rollingStock == null)
            {
                return new AssignCarToWaybillResult
                {
                    Success = false,
                    ErrorMessage = "Rolling stock not found"
                };
            }

            // The requested id is what gets stored. rollingStock was loaded only to prove that the
            // car exists, is not deleted and belongs to this tenant.
            waybill.AssignCar(command.RollingStockId, command.EquipmentAssignmentId);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Assigned car {RollingStockId} to waybill {WaybillId}",
                command.RollingStockId, command.WaybillId);

            return new AssignCarToWaybillResult
            {
                Success = true
            };
        }
        catch (InvalidOperationException ex)
        {
            // An InvalidOperationException raised during the assignment or the save is returned
            // with its own message and is not logged.
            return new AssignCarToWaybillResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
        catch (Exception ex)
        {
            // Any other exception is logged with the waybill id and replaced by a generic message,
            // so its details stay out of the result.
            _logger.LogError(ex, "Error assigning car to waybill {WaybillId}", command.WaybillId);
            return new AssignCarToWaybillResult
            {
                Success = false,
                ErrorMessage = "An error occurred while assigning the car"
            };
        }
    }
}
