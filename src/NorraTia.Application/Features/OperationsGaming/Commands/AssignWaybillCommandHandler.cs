/*
 * Validates that both a car card ID and a waybill ID are set, asks the car forwarding service to
 * attach the waybill to the car, and turns the service's own success flag and error message into a
 * Result. Validation failures return before the service is called. Any exception thrown by the
 * service or the logger is caught, logged with both IDs and returned as a failure carrying the
 * exception message, so callers get a Result instead of an exception.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using System;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

/// <summary>
/// Handles the command to assign a waybill to a car
/// </summary>
public class AssignWaybillCommandHandler : ICommandHandler<AssignWaybillCommand, Result<CarForwardingResult>>
{
    private readonly ICarForwardingService _carForwardingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<AssignWaybillCommandHandler> _logger;

    public AssignWaybillCommandHandler(
        ICarForwardingService carForwardingService,
        ICurrentUserService currentUserService,
        ILogger<AssignWaybillCommandHandler> logger)
    {
        _carForwardingService = carForwardingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async System.Threading.Tasks.Task<Result<CarForwardingResult>> HandleAsync(AssignWaybillCommand command, System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            // Guid.Empty is the default for an unset init property, so a command built without
            // this ID fails here and the service is never called.
            if (command.CarCardId == Guid.Empty)
            {
                return Result<CarForwardingResult>.Failure("Car card ID is required");
            }

            if (command.WaybillId == Guid.Empty)
            {
                return Result<CarForwardingResult>.Failure("Waybill ID is required");
            }

            var result = await _carForwardingService.AssignWaybillToCarAsync(
                command.CarCardId,
                command.WaybillId,
                cancellationToken);

            // The service reports failure through its Success flag rather than by throwing; a
            // failed result with a null ErrorMessage falls back to the generic text.
            if (!result.Success)
            {
                return Result<CarForwardingResult>.Failure(result.ErrorMessage ?? "Failed to assign waybill");
            }

            // The info entry is written only on success, and the user ID is read from the current
            // user service at this point.
            _logger.LogInformation(
                "Assigned waybill {WaybillId} to car {CarCardId} by user {UserId}",
                command.WaybillId,
                command.CarCardId,
                _currentUserService.UserId);

            return Result<CarForwardingResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error assigning waybill {WaybillId} to car {CarCardId}", command.WaybillId, command.CarCardId);
            return Result<CarForwardingResult>.Failure($"Failed to assign waybill: {ex.Message}");
        }
    }
}
