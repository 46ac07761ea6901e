/*
 * Defines the command for spotting a car card at an industry, optionally on a named track, and the
 * handler that carries it out through the car-forwarding service. The handler requires both the
 * car ID and the industry ID to be non-empty, checking the car first. It then forwards all three
 * values and maps the service's Success flag and ErrorMessage onto a Result. Successful spots are
 * logged with the current user's ID, and exceptions are logged with both IDs and returned as a
 * failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Features.OperationsGaming.Commands;

public record SpotCarAtIndustryCommand : ICommand<Result<CarForwardingResult>>
{
    public Guid CarCardId { get; init; }
    public Guid IndustryId { get; init; }
    /// <summary>
    /// This may be null and is passed to the service unchanged, with no check in this handler.
    /// </summary>
    public string? TrackDesignation { get; init; }
}

public class SpotCarAtIndustryCommandHandler : ICommandHandler<SpotCarAtIndustryCommand, Result<CarForwardingResult>>
{
    private readonly ICarForwardingService _carForwardingService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<SpotCarAtIndustryCommandHandler> _logger;

    public SpotCarAtIndustryCommandHandler(
        ICarForwardingService carForwardingService,
        ICurrentUserService currentUserService,
        ILogger<SpotCarAtIndustryCommandHandler> logger)
    {
        _carForwardingService = carForwardingService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<CarForwardingResult>> HandleAsync(SpotCarAtIndustryCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            if (command.CarCardId == Guid.Empty)
            {
                return Result<CarForwardingResult>.Failure("Car card ID is required");
            }

            // When both IDs are empty, only the car-card message is returned, because that check
            // runs first.
            if (command.IndustryId == Guid.Empty)
            {
                return Result<CarForwardingResult>.Failure("Industry ID is required");
            }

            var result = await _carForwardingService.SpotCarAtIndustryAsync(
                command.CarCardId, command.IndustryId, command.TrackDesignation, cancellationToken).ConfigureAwait(false);

            if (!result.Success)
            {
                return Result<CarForwardingResult>.Failure(result.ErrorMessage ?? "Failed to spot car at industry");
            }

            _logger.LogInformation("Spotted car {CarCardId} at industry {IndustryId} by user {UserId}",
                command.CarCardId, command.IndustryId, _currentUserService.UserId);

            return Result<CarForwardingResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error spotting car {CarCardId} at industry {IndustryId}", command.CarCardId, command.IndustryId);
            return Result<CarForwardingResult>.Failure("Failed to spot car: " + ex.Message);
        }
    }
}
