using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to move a car to a destination track.
/// Delegates to <see cref="ICarRoutingService.MoveCarAsync"/>.
/// </summary>
public class MoveCarCommand : ICommand<MoveCarCommandResult>
{
    /// <summary>ID of the car card to move.</summary>
    public Guid CarCardId { get; set; }

    /// <summary>Destination layout track ID.</summary>
    public Guid DestinationTrackId { get; set; }

    /// <summary>Organization ID for authorization.</summary>
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Result of the MoveCarCommand.
/// </summary>
public class MoveCarCommandResult
{
    /// <summary>Whether the move succeeded.</summary>
    public bool Success { get; set; }

    /// <summary>Error message if the move failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>New location name if successful.</summary>
    public string? NewLocationName { get; set; }
}

/// <summary>
/// Handler for MoveCarCommand.
/// </summary>
public class MoveCarCommandHandler : ICommandHandler<MoveCarCommand, MoveCarCommandResult>
{
    private readonly ICarRoutingService _carRoutingService;
    private readonly ILogger<MoveCarCommandHandler> _logger;

    public MoveCarCommandHandler(
        ICarRoutingService carRoutingService,
        ILogger<MoveCarCommandHandler> logger)
    {
        _carRoutingService = carRoutingService;
        _logger = logger;
    }

    public async Task<MoveCarCommandResult> HandleAsync(
        MoveCarCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Validation and persistence of the move belong to the routing service. This handler
            // only translates its result.
            var moveResult = await _carRoutingService.MoveCarAsync(
                command.CarCardId,
                command.DestinationTrackId,
                cancellationToken);

            // The service's own failure message is passed through unchanged. Exceptions instead
            // get a generic message.
            if (!moveResult.Success)
            {
                return new MoveCarCommandResult
                {
                    Success = false,
                    ErrorMessage = moveResult.ErrorMessage
                };
            }

            // Only successful moves are logged here. Failures reported by the service leave no log
            // entry from this handler.
            _logger.LogInformation(
                "MoveCarCommand completed: car {CarCardId} moved to {Location}",
                command.CarCardId,
                moveResult.NewLocationName);

            return new MoveCarCommandResult
            {
                Success = true,
                NewLocationName = moveResult.NewLocationName
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error moving car {CarCardId}", command.CarCardId);
            return new MoveCarCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while moving the car"
            };
        }
    }
}
