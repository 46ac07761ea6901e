/*
 * Ends a train's run by releasing every car assigned to it and deciding where each car lands. The
 * handler finds the train within the layout and organization, then loads its non-deleted cars and
 * their current waybills. For each car it removes the car from the train, then spots it at its
 * waybill's destination industry if that industry has a free spot, and otherwise places it in the
 * yard. All changes are written by one SaveChangesAsync at the end, so an exception before that
 * point means this handler saves nothing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class TerminateTrainCommand : ICommand<TerminateTrainResult>
{
    public Guid TrainId { get; set; }
    public Guid LayoutId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class TerminateTrainResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int CarsReleased { get; set; }
    public int CarsSpottedAtDestination { get; set; }
}

public class TerminateTrainCommandHandler : ICommandHandler<TerminateTrainCommand, TerminateTrainResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<TerminateTrainCommandHandler> _logger;

    public TerminateTrainCommandHandler(
        IApplicationDbContext context,
        ILogger<TerminateTrainCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<TerminateTrainResult> HandleAsync(
        TerminateTrainCommand command, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var train = await _context.Trains
                .FirstOrDefaultAsync(t => t.Id == command.TrainId 
                    && t.LayoutId == command.LayoutId
                    && t.OrganizationId == command.OrganizationId
                    && t.DeletedAt == null, cancellationToken);

            if (train == null)
            {
                return new TerminateTrainResult
                {
                    Success = false,
                    ErrorMessage = "Train not found"
                };
            }

            // Cars are matched by the train's Name against AssignedTrainSymbol rather than by the
            // train id; Include loads each car's waybill, which the loop needs to pick a
            // destination.
            var trainCars = await _context.CarCards
                .Include(c => c.CurrentWaybill)
                .Where(c => c.AssignedTrainSymbol == train.Name
                    && c.LayoutId == command.LayoutId
                    && c.OrganizationId == command.OrganizationId
                    && c.DeletedAt == null)
                .ToListAsync(cancellationToken);

            int carsReleased = 0;
            int carsSpotted = 0;

            foreach (var car in trainCars)
            {
                // Remove from train
                car.RemoveFromTrain();
                // CarsReleased counts every car found, whether it is then spotted or sent to the
                // yard.
                carsReleased++;

                // If car has a waybill, move to destination
                if (car.CurrentWaybill != null)
                {
                    var waybill = car.CurrentWaybill;
                    var destinationId = waybill.DestinationIndustryId;

                    // Check if destination can accept the car
                    var destination = await _context.LayoutIndustries
                        .FirstOrDefaultAsync(i => i.Id == destinationId && i.DeletedAt == null, cancellationToken);

                    // The test uses strict less-than: an industry with SpotCapacity 4 and 3 cars
                    // takes this car, but at 4 cars the car goes to the yard instead.
                    if (destination != null && destination.CurrentCarCount < destination.SpotCapacity)
                    {
                        // Spot at destination
                        car.SpotAtIndustry(destinationId);
                        destination.RecordCarDelivery();
                        carsSpotted++;

                        // Advance waybill cycle if the current step is loaded
                        if (waybill.CurrentStep?.IsLoaded == true)
                        {
                            // The cycle is advanced only after a successful spot and only when the
                            // current step is loaded; a null CurrentStep counts as not loaded.
                            waybill.AdvanceCycle();
                        }
                    }
                    else
                    {
                        // Destination full or not found - put in yard
                        car.PlaceInYard(null);
                    }
                }
                else
                {
                    // No waybill - place in yard
                    car.PlaceInYard(null);
                }
            }

            // One save covers every car, industry and waybill change made in the loop.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Terminated train {TrainName}: {Released} cars released, {Spotted} spotted at destinations",
                train.Name, carsReleased, carsSpotted);

            return new TerminateTrainResult
            {
                Success = true,
                CarsReleased = carsReleased,
                CarsSpottedAtDestination = carsSpotted
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error terminating train {TrainId}", command.TrainId);
            return new TerminateTrainResult
            {
                Success = false,
                ErrorMessage = "An error occurred while terminating the train"
            };
        }
    }
}
