/*
 * Applies a partial update to a train that belongs to the current tenant. It resolves the tenant
 * and loads the non-deleted train that matches both id and organization. Each group of domain
 * updates runs only when at least one of its command fields is set, and all changes are saved
 * together at the end. A missing tenant, a missing train or any exception returns Success false
 * with a fixed message; exceptions are also logged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Trains;

public class UpdateTrainCommandHandler : ICommandHandler<UpdateTrainCommand, UpdateTrainResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateTrainCommandHandler> _logger;

    public UpdateTrainCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateTrainCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateTrainResult> HandleAsync(
        UpdateTrainCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Without a tenant, nothing is queried, because ownership could not be checked.
            if (!tenantId.HasValue)
            {
                return new UpdateTrainResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Find train and validate tenant ownership
            var train = await _context.Trains
                .Where(t => t.Id == command.Id && t.OrganizationId == tenantId.Value && t.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            // The organization filter in the query means another tenant's train and a nonexistent
            // id produce the same message.
            if (train == null)
            {
                return new UpdateTrainResult
                {
                    Success = false,
                    ErrorMessage = "Train not found or access denied"
                };
            }

            // Log the operation with tenant context
            _logger.LogInformation(
                "Updating train {TrainId} for organization {OrganizationId}",
                command.Id, tenantId.Value);

            // Update details if provided; a detail left null keeps its stored value
            if (command.Name != null || command.Description != null || command.TrainType != null || command.DccAddress.HasValue)
            {
                // Fields left null keep their stored values, while Symbol, Era and Notes are
                // always passed back unchanged. For example, with only Name = "X" set, the call is
                // UpdateDetails("X", Symbol, DccAddress, Description, TrainType, Era, Notes).
                train.UpdateDetails(command.Name ?? train.Name, train.Symbol, command.DccAddress ?? train.DccAddress,
                    command.Description ?? train.Description, command.TrainType ?? train.TrainType, train.Era, train.Notes);
            }

            // Update DCC system and operation mode if provided
            if (command.DccSystem.HasValue || command.OperationMode.HasValue)
            {
                // Supplied values are stored as their ToString() text. If only OperationMode is
                // set, DccSystem keeps its stored string.
                train.UpdateControl(command.DccSystem?.ToString() ?? train.DccSystem, command.OperationMode?.ToString() ?? train.OperationMode);
            }

            // Update location if provided
            if (command.CurrentBlockId.HasValue)
            {
                train.UpdateLocation(command.CurrentBlockId.Value);
            }

            // Update speed if provided
            if (command.CurrentSpeed.HasValue)
            {
                // Direction is honored only together with CurrentSpeed. When it is absent, null is
                // passed, with no fallback to a stored direction.
                train.UpdateSpeed(command.CurrentSpeed.Value, command.Direction?.ToString());
            }

            // Update schedule if provided
            if (command.CurrentScheduleId.HasValue)
            {
                train.SetSchedule(command.CurrentScheduleId.Value);
            }

            // Update physical characteristics if provided
            if (command.Length.HasValue || command.MaxSpeed.HasValue || command.BrakeCompensation.HasValue)
            {
                // The nullable values are passed as they are, with no fallback to stored values.
                // UpdatePhysicalCharacteristics decides what an unset one means.
                train.UpdatePhysicalCharacteristics(command.Length, command.MaxSpeed, command.BrakeCompensation);
            }

            // One save persists every group above. If it throws, nothing is reported as updated,
            // and the catch below returns a failure.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully updated train {TrainId} for organization {OrganizationId}",
                command.Id, tenantId.Value);

            return new UpdateTrainResult
            {
                Success = true,
                Id = train.Id
            };
        }
        catch (Exception ex)
        {
            // Only the train id is logged with the exception; the caller receives a generic
            // message.
            _logger.LogError(ex,
                "Error updating train {TrainId}", command.Id);
            return new UpdateTrainResult
            {
                Success = false,
                ErrorMessage = "An error occurred while updating the train"
            };
        }
    }
}
