/*
 * Clears the bad order status of one car by checking the car card ID, calling the car forwarding
 * service, and wrapping its result in a Result. A failed service result becomes a failure with the
 * service's message or a default. Success is logged with the acting user. Any exception thrown
 * along the way is logged and returned as a failure instead of propagating.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using System;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

/// <summary>
/// Handles the command to clear bad order status from a car
/// </summary>
public class ClearBadOrderCommandHandler : ICommandHandler<ClearBadOrderCommand, Result<CarForwardingResult>>
{
    private readonly ICarForwardingService _carForwardingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<ClearBadOrderCommandHandler> _logger;

    public ClearBadOrderCommandHandler(
        ICarForwardingService carForwardingService,
        ICurrentUserService currentUserService,
        ILogger<ClearBadOrderCommandHandler> logger)
    {
        _carForwardingService = carForwardingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async System.Threading.Tasks.Task<Result<CarForwardingResult>> HandleAsync(ClearBadOrderCommand command, System.Threading.CancellationToken cancellationToken = default)
    {
        try
        {
            // An empty ID returns a failure before any service call or log entry is made.
            if (command.CarCardId == Guid.Empty)
            {
                return Result<CarForwardingResult>.Failure("Car card ID is required");
            }

            var result = await _carForwardingService.ClearBadOrderAsync(
                command.CarCardId,
                cancellationToken);

            // On success the same object returned by the service is wrapped by Result.Success
            // below.
            if (!result.Success)
            {
                return Result<CarForwardingResult>.Failure(result.ErrorMessage ?? "Failed to clear bad order status");
            }

            _logger.LogInformation(
                "Cleared bad order status for car {CarCardId} by user {UserId}",
                command.CarCardId,
                _currentUserService.UserId);

            return Result<CarForwardingResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing bad order status for car {CarCardId}", command.CarCardId);
            return Result<CarForwardingResult>.Failure($"Failed to clear bad order: {ex.Message}");
        }
    }
}
