/*
 * Defines the command to pull one car card from its industry and the handler that carries it out
 * through the car-forwarding service. The handler rejects an empty car ID, calls the service, and
 * maps its Success flag and ErrorMessage onto a Result, using a fixed message when ErrorMessage is
 * null. Only successful pulls are logged with the current user's ID. Exceptions are caught, logged
 * and returned as a failure that carries the exception message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

public record PullCarFromIndustryCommand : ICommand<Result<CarForwardingResult>>
{
    public Guid CarCardId { get; init; }
}

public class PullCarFromIndustryCommandHandler : ICommandHandler<PullCarFromIndustryCommand, Result<CarForwardingResult>>
{
    private readonly ICarForwardingService _carForwardingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<PullCarFromIndustryCommandHandler> _logger;

    public PullCarFromIndustryCommandHandler(
        ICarForwardingService carForwardingService,
        ICurrentUserService currentUserService,
        ILogger<PullCarFromIndustryCommandHandler> logger)
    {
        _carForwardingService = carForwardingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<CarForwardingResult>> HandleAsync(PullCarFromIndustryCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // This check sits inside the try but returns early, so an empty ID produces a failure
            // with no log entry.
            if (command.CarCardId == Guid.Empty)
            {
                return Result<CarForwardingResult>.Failure("Car card ID is required");
            }

            var result = await _carForwardingService.PullCarFromIndustryAsync(command.CarCardId, cancellationToken).ConfigureAwait(false);

            if (!result.Success)
            {
                return Result<CarForwardingResult>.Failure(result.ErrorMessage ?? "Failed to pull car from industry");
            }

            _logger.LogInformation("Pulled car {CarCardId} from industry by user {UserId}",
                command.CarCardId, _currentUserService.UserId);

            return Result<CarForwardingResult>.Success(result);
        }
        catch (Exception ex)
        {
            // Catching Exception also catches OperationCanceledException, so a cancelled call
            // comes back as a failure Result rather than a thrown exception.
            _logger.LogError(ex, "Error pulling car {CarCardId} from industry", command.CarCardId);
            return Result<CarForwardingResult>.Failure("Failed to pull car: " + ex.Message);
        }
    }
}
