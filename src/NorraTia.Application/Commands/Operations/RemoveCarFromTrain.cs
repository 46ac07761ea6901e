/*
 * Takes one car out of a train's consist and keeps the remaining positions contiguous. The handler
 * checks the train and the car card within the caller's organization and maps the card to the
 * rolling stock ID that the consist rows use. It then soft-deletes the matching consist row,
 * shifts every later row up one position, updates the car card, saves, and counts the remaining
 * rows. Each not-found case and any exception returns Success false with a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to remove a car from a train's consist.
/// </summary>
public class RemoveCarFromTrainCommand : ICommand<RemoveCarFromTrainCommandResult>
{
    /// <summary>ID of the train.</summary>
    public Guid TrainId { get; set; }

    /// <summary>ID of the car card to remove.</summary>
    public Guid CarCardId { get; set; }

    /// <summary>Organization ID for authorization.</summary>
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Result of the RemoveCarFromTrainCommand.
/// </summary>
public class RemoveCarFromTrainCommandResult
{
    /// <summary>Whether the removal succeeded.</summary>
    public bool Success { get; set; }

    /// <summary>Error message if the removal failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Total number of cars remaining in the consist.</summary>
    public int TotalCars { get; set; }
}

/// <summary>
/// Handler for RemoveCarFromTrainCommand.
/// </summary>
public class RemoveCarFromTrainCommandHandler : ICommandHandler<RemoveCarFromTrainCommand, RemoveCarFromTrainCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<RemoveCarFromTrainCommandHandler> _logger;

    public RemoveCarFromTrainCommandHandler(
        IApplicationDbContext context,
        ILogger<RemoveCarFromTrainCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<RemoveCarFromTrainCommandResult> HandleAsync(
        RemoveCarFromTrainCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The train is only checked for existence and used for its name in the log; the
            // consist queries below filter on command.TrainId directly.
            var train = await _context.Trains
                .FirstOrDefaultAsync(t =>
                    t.Id == command.TrainId &&
                    t.OrganizationId == command.OrganizationId &&
                    t.DeletedAt == null,
                    cancellationToken);

            if (train == null)
            {
                return new RemoveCarFromTrainCommandResult
                {
                    Success = false,
                    ErrorMessage = "Train not found"
                };
            }

            var carCard = await _context.CarCards
                .FirstOrDefaultAsync(c =>
                    c.Id == command.CarCardId &&
                    c.OrganizationId == command.OrganizationId &&
                    c.DeletedAt == null,
                    cancellationToken);

            if (carCard == null)
            {
                return new RemoveCarFromTrainCommandResult
                {
                    Success = false,
                    ErrorMessage = "Car card not found"
                };
            }

            // Consist rows are keyed by rolling stock ID. A card with no linked rolling stock
            // falls back to its own Id, so a card with RollingStockId null and Id X is looked up
            // as X.
            var rollingStockId = carCard.RollingStockId ?? carCard.Id;

            // Only the active row for this train counts, so a car sitting in another train's
            // consist gets the not-in-consist error.
            var consistEntry = await _context.TrainConsists
                .FirstOrDefaultAsync(tc =>
                    tc.TrainId == command.TrainId &&
                    tc.RollingStockId == rollingStockId &&
                    tc.DeletedAt == null,
                    cancellationToken);

            if (consistEntry == null)
            {
                return new RemoveCarFromTrainCommandResult
                {
                    Success = false,
                    ErrorMessage = $"Car {carCard.ReportingMarks} is not in this train's consist"
                };
            }

            // The position is captured before the row is soft-deleted; the row stays in the table
            // with DeletedAt set, and every consist query here filters that out.
            var removedPosition = consistEntry.Position;
            consistEntry.DeletedAt = DateTime.UtcNow;

            // Reorder remaining cars to close the gap
            var subsequentCars = await _context.TrainConsists
                .Where(tc =>
                    tc.TrainId == command.TrainId &&
                    tc.DeletedAt == null &&
                    tc.Position > removedPosition)
                .ToListAsync(cancellationToken);

            // The soft delete above is not saved yet, but the Position > removedPosition filter
            // already excludes that row. Example: with cars at positions 1 to 5 and position 3
            // removed, 4 becomes 3 and 5 becomes 4, leaving 1 to 4.
            foreach (var car in subsequentCars)
            {
                car.UpdatePosition(car.Position - 1);
            }

            carCard.RemoveFromTrain();

            // The soft delete, the renumbering and the car card change all go out in this one
            // SaveChangesAsync call.
            await _context.SaveChangesAsync(cancellationToken);

            // Counting after the save reads the stored state, so with five cars before the
            // removal, TotalCars comes back as four.
            var totalCars = await _context.TrainConsists
                .CountAsync(tc =>
                    tc.TrainId == command.TrainId &&
                    tc.DeletedAt == null,
                    cancellationToken);

            _logger.LogInformation(
                "RemoveCarFromTrain: {ReportingMarks} removed from train {TrainName}",
                carCard.ReportingMarks,
                train.Name);

            return new RemoveCarFromTrainCommandResult
            {
                Success = true,
                TotalCars = totalCars
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error removing car {CarCardId} from train {TrainId}",
                command.CarCardId,
                command.TrainId);

            return new RemoveCarFromTrainCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while removing the car from the train"
            };
        }
    }
}
