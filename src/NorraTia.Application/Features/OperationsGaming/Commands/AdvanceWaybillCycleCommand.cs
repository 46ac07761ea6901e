/*
 * Advances one car card's waybill cycle for the current user. The handler rejects an empty ID,
 * passes the advance to the car-forwarding service, turns that service's own failure flag into a
 * failed Result, and on success logs the new step and loaded state. Any exception, including
 * cancellation of the token, is logged and returned as a failure instead of being thrown.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

/// <summary>
/// Command to advance a car's waybill cycle to the next stage.
/// </summary>
public record AdvanceWaybillCycleCommand : ICommand<Result<CarForwardingResult>>
{
    /// <summary>
    /// Gets the ID of the car card to advance.
    /// </summary>
    public Guid CarCardId { get; init; }
}

/// <summary>
/// Handles the AdvanceWaybillCycleCommand.
/// </summary>
public class AdvanceWaybillCycleCommandHandler : ICommandHandler<AdvanceWaybillCycleCommand, Result<CarForwardingResult>>
{
    private readonly ICarForwardingService _carForwardingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<AdvanceWaybillCycleCommandHandler> _logger;

    public AdvanceWaybillCycleCommandHandler(
        ICarForwardingService carForwardingService,
        ICurrentUserService currentUserService,
        ILogger<AdvanceWaybillCycleCommandHandler> logger)
    {
        _carForwardingService = carForwardingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<CarForwardingResult>> HandleAsync(
        AdvanceWaybillCycleCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // An unset CarCardId defaults to Guid.Empty, so a command built without it is refused
            // before the service is called.
            if (command.CarCardId == Guid.Empty)
            {
                return Result<CarForwardingResult>.Failure("Car card ID is required");
            }

            var result = await _carForwardingService.AdvanceWaybillCycleAsync(
                command.CarCardId,
                cancellationToken);

            // The service reports failure through its Success flag rather than by throwing. Its
            // ErrorMessage is passed on, with a generic text when it is null.
            if (!result.Success)
            {
                return Result<CarForwardingResult>.Failure(result.ErrorMessage ?? "Failed to advance waybill cycle");
            }

            // Logging happens only after a successful advance. It records the step number and
            // loaded flag from the service result and the user ID, which is read from
            // ICurrentUserService only here.
            _logger.LogInformation(
                "Advanced waybill cycle for car {CarCardId} to step {StepNumber} (loaded={IsLoaded}) by user {UserId}",
                command.CarCardId, result.CurrentStepNumber, result.IsLoaded, _currentUserService.UserId);

            return Result<CarForwardingResult>.Success(result);
        }
        catch (Exception ex)
        {
            // The exception's message text is copied into the failure returned to the caller.
            _logger.LogError(ex, "Error advancing waybill cycle for car {CarCardId}", command.CarCardId);
            return Result<CarForwardingResult>.Failure($"Failed to advance waybill cycle: {ex.Message}");
        }
    }
}
