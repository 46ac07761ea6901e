/*
 * Adds a freight car to a train's consist for one organization. It loads the train and the car
 * card, and both must match the organization and not be soft-deleted. It rejects a car already on
 * a train or in Scrapped or StaleInactive status. It then places a new non-locomotive consist
 * entry, either at a requested position (shifting later entries down) or after the current last
 * entry. The car card is marked with the train's name, and one SaveChangesAsync call writes all
 * changes. Every failure, including exceptions, comes back as a result with Success false and a
 * message rather than as a thrown error.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;
public class AddCarToTrainCommandHandler : ICommandHandler<AddCarToTrainCommand, AddCarToTrainCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<AddCarToTrainCommandHandler> _logger;

    public AddCarToTrainCommandHandler(
        IApplicationDbContext context,
        ILogger<AddCarToTrainCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<AddCarToTrainCommandResult> HandleAsync(
        AddCarToTrainCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Load the target train
            var train = await _context.Trains
                .FirstOrDefaultAsync(t => t.Id == command.TrainId && t.OrganizationId == command.OrganizationId && t.DeletedAt == null, cancellationToken);

            if (train is null)
            {
                return new AddCarToTrainCommandResult { Success = false, ErrorMessage = "Train not found" };
            }

            // Load the car card
            var carCard = await _context.CarCards
                .FirstOrDefaultAsync(c => c.Id == command.CarCardId && c.OrganizationId == command.OrganizationId && c.DeletedAt == null, cancellationToken);

            if (carCard is null)
            {
                return new AddCarToTrainCommandResult { Success = false, ErrorMessage = "Car card not found" };
            }

            // Check the car is not already on a train
            if (!string.IsNullOrEmpty(carCard.AssignedTrainSymbol))
            {
                return new AddCarToTrainCommandResult
                {
                    Success = false,
                    ErrorMessage = $"Car {carCard.ReportingMarks} is already assigned to train {carCard.AssignedTrainSymbol}"
                };
            }

            // Check the car is not scrapped
            if (carCard.Status == CarCardStatus.Scrapped || carCard.Status == CarCardStatus.StaleInactive)
            {
                return new AddCarToTrainCommandResult
                {
                    Success = false,
                    ErrorMessage = $"Car {carCard.ReportingMarks} is {carCard.Status} and cannot be added to a train"
                };
            }

            // Get existing consist entries for this train
            var existingEntries = await _context.TrainConsists
                .Where(tc => tc.TrainId == command.TrainId && tc.DeletedAt == null)
                .OrderBy(tc => tc.Position)
                .ToListAsync(cancellationToken);

            // Determine insertion position
            int targetPosition;
            // A requested position of 1 or more is used; null, zero or negative falls through to
            // appending. Example: with entries at 1, 2 and 3, a request for 2 moves the old 2 and
            // 3 to 3 and 4, and the new car takes 2. A request past the end is used as given, so
            // entries 1 and 2 with a request for 5 put the new car at 5 and shift nothing. With no
            // request, the car goes one past the highest position, or to 1 on an empty train.
            if (command.Position.HasValue && command.Position.Value >= 1)
            {
                targetPosition = command.Position.Value;

                // Push down all cars at or after the target position
                foreach (var existing in existingEntries.Where(e => e.Position >= targetPosition))
                {
                    // The shift only changes the loaded entities. Nothing reaches the database
                    // until the SaveChangesAsync call below.
                    existing.UpdatePosition(existing.Position + 1);
                }
            }
            else
            {
                // Append at end
                targetPosition = existingEntries.Count > 0
                    ? existingEntries.Max(e => e.Position) + 1
                    : 1;
            }

            // Create the consist entry
            var carId = carCard.RollingStockId ?? carCard.Id;
            // The consist entry points at the car card's RollingStockId when set and at the car
            // card's own Id otherwise. It is always created with isLocomotive false.
            var consistEntry = TrainConsist.Create(
                command.TrainId,
                carId,
                targetPosition,
                isLocomotive: false);

            await _context.TrainConsists.AddAsync(consistEntry, cancellationToken);

            // Update car card denormalized fields
            carCard.AssignToTrain(train.Name);

            // Save all changes atomically
            await _context.SaveChangesAsync(cancellationToken);

            // Counts every non-deleted consist entry loaded above, whether locomotive or not, plus
            // the new one. For example, three existing entries give 4.
            var totalCars = existingEntries.Count + 1;

            _logger.LogInformation(
                "AddCarToTrain: {ReportingMarks} added to train {TrainName} at position {Position}",
                carCard.ReportingMarks, train.Name, targetPosition);

            return new AddCarToTrainCommandResult
            {
                Success = true,
                Position = targetPosition,
                TotalCars = totalCars
            };
        }
        catch (Exception ex)
        {
            // Exception details go only to the log. The caller gets a fixed message with Success
            // false, and Position and TotalCars are left unset.
            _logger.LogError(ex, "Error adding car {CarCardId} to train {TrainId}",
                command.CarCardId, command.TrainId);
            return new AddCarToTrainCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while adding the car to the train"
            };
        }
    }
}
