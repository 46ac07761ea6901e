/*
 * Marks one car card as bad order by passing it to the car-forwarding service, then turns that
 * service's own Success flag and ErrorMessage into a Result. The only input check is for an empty
 * car ID, and a missing reason is replaced with a fixed default before the call. Success is logged
 * with the current user's ID, and any exception is logged and returned as a failure instead of
 * propagating.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

public class MarkCarBadOrderCommandHandler : ICommandHandler<MarkCarBadOrderCommand, Result<CarForwardingResult>>
{
    private readonly ICarForwardingService _carForwardingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<MarkCarBadOrderCommandHandler> _logger;

    public MarkCarBadOrderCommandHandler(
        ICarForwardingService carForwardingService,
        ICurrentUserService currentUserService,
        ILogger<MarkCarBadOrderCommandHandler> logger)
    {
        _carForwardingService = carForwardingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<CarForwardingResult>> HandleAsync(MarkCarBadOrderCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            if (command.CarCardId == Guid.Empty)
            {
                return Result<CarForwardingResult>.Failure("Car card ID is required");
            }

            // The same fallback text is used in the log call below, so the logged reason always
            // matches what the service received.
            var result = await _carForwardingService.MarkCarBadOrderAsync(
                command.CarCardId, command.Reason ?? "No reason provided", cancellationToken).ConfigureAwait(false);

            if (!result.Success)
            {
                return Result<CarForwardingResult>.Failure(result.ErrorMessage ?? "Failed to mark car as bad order");
            }

            // This runs only after the service reports success, and the user ID is read here and
            // nowhere else in the handler.
            _logger.LogInformation("Marked car {CarCardId} as bad order: {Reason} by user {UserId}",
                command.CarCardId, command.Reason ?? "No reason provided", _currentUserService.UserId);

            return Result<CarForwardingResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error marking car {CarCardId} as bad order", command.CarCardId);
            return Result<CarForwardingResult>.Failure("Failed to mark car as bad order: " + ex.Message);
        }
    }
}
