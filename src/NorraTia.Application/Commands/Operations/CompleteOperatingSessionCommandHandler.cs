/*
 * Ends an operating session for one organization and layout, and reports what was done. Cars on
 * each train of the layout are taken off and either spotted at their waybill's destination
 * industry or put in a yard. Open switchlists are then completed or cancelled, and the session is
 * marked complete. Every change is tracked by one context and saved in a single call at the end.
 * Any exception becomes a failed result instead of propagating.
 */
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Simulation;
using NorraTia.SharedKernel;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Handler for CompleteOperatingSessionCommand.
/// </summary>
public class CompleteOperatingSessionCommandHandler : ICommandHandler<CompleteOperatingSessionCommand, CompleteOperatingSessionResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CompleteOperatingSessionCommandHandler> _logger;

    public CompleteOperatingSessionCommandHandler(
        IApplicationDbContext context,
        ILogger<CompleteOperatingSessionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<CompleteOperatingSessionResult> HandleAsync(
        CompleteOperatingSessionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Because of the organization and soft-delete filters, another organization's session
            // or a deleted one is reported as not found.
            var session = await _context.OperatingSessions
                .FirstOrDefaultAsync(s => s.Id == command.SessionId && s.OrganizationId == command.OrganizationId && s.DeletedAt == null, cancellationToken);

            if (session == null)
            {
                return new CompleteOperatingSessionResult
                {
                    Success = false,
                    ErrorMessage = "Operating session not found"
                };
            }

            var result = new CompleteOperatingSessionResult { Success = true };

            // Terminate all active trains
            var activeTrains = await _context.Trains
                .Where(t => t.LayoutId == command.LayoutId && t.OrganizationId == command.OrganizationId && t.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // Trains are chosen by layout, organization and soft-delete only. Cars are matched to
            // a train by an assigned symbol equal to the train's name, and each car's waybill is
            // loaded with it.
            foreach (var train in activeTrains)
            {
                // Remove cars from trains
                var carsOnTrain = await _context.CarCards
                    .Include(c => c.CurrentWaybill)
                    .Where(c => c.AssignedTrainSymbol == train.Name &&
                               c.LayoutId == command.LayoutId &&
                               c.OrganizationId == command.OrganizationId &&
                               c.DeletedAt == null)
                    .ToListAsync(cancellationToken);

                // A train counts as terminated only when it has cars. With three trains, one of
                // them empty, TrainsTerminated ends at 2.
                if (carsOnTrain.Count > 0)
                {
                    result.TrainsTerminated++;
                    result.TotalCarsProcessed += carsOnTrain.Count;

                    foreach (var car in carsOnTrain)
                    {
                        car.RemoveFromTrain();

                        // If car has a waybill, deliver it
                        if (car.CurrentWaybill != null)
                        {
                            // The industry is looked up once per car, and a deleted industry
                            // counts as missing.
                            var destIndustry = await _context.LayoutIndustries
                                .FirstOrDefaultAsync(i => i.Id == car.CurrentWaybill.DestinationIndustryId && i.DeletedAt == null, cancellationToken);

                            // Spotting needs room below capacity. An industry with SpotCapacity 4
                            // and CurrentCarCount 3 takes the car, while one at 4 sends it to a
                            // yard.
                            if (destIndustry != null && destIndustry.CurrentCarCount < destIndustry.SpotCapacity)
                            {
                                car.SpotAtIndustry(destIndustry.Id);
                                destIndustry.RecordCarDelivery();

                                // Advance waybill cycle
                                if (car.CurrentWaybill.CurrentStep?.IsLoaded == true)
                                {
                                    // A null step or an unloaded one leaves the waybill's cycle
                                    // where it is.
                                    car.CurrentWaybill.AdvanceCycle();
                                }
                            }
                            else
                            {
                                // Industry missing or full - place in yard
                                car.PlaceInYard(null);
                            }
                        }
                        else
                        {
                            // A car without a waybill goes straight to a yard, with no yard given.
                            car.PlaceInYard(null);
                        }
                    }
                }
            }

            // Complete or cancel active switchlists
            var activeSwitchlists = await _context.SwitchLists
                .Include(s => s.Moves)
                .Where(s => s.OpsSessionId == command.SessionId &&
                           s.OrganizationId == command.OrganizationId &&
                           s.DeletedAt == null &&
                           s.Status != Domain.Enums.RailCommand.SwitchListStatus.Completed &&
                           s.Status != Domain.Enums.RailCommand.SwitchListStatus.Failed)
                .ToListAsync(cancellationToken);

            foreach (var switchlist in activeSwitchlists)
            {
                // The query has already excluded Completed and Failed lists. In-progress lists are
                // completed and added to the totals, and every other status is cancelled and adds
                // nothing.
                if (switchlist.Status == Domain.Enums.RailCommand.SwitchListStatus.InProgress)
                {
                    switchlist.Complete();
                    result.SwitchlistsCompleted++;
                    result.TotalMovesCompleted += switchlist.MovesCompleted;
                    result.TotalPointsEarned += switchlist.PointsEarned;
                }
                else
                {
                    // Cancel non-started switchlists
                    switchlist.Cancel("Session completed");
                }
            }

            session.Complete();

            if (session.StartedAtUtc.HasValue)
            {
                // Elapsed time is truncated to whole minutes: a start 90.9 minutes ago gives 90.
                // Without a start time the duration is not set.
                result.SessionDurationMinutes = (int)(DateTime.UtcNow - session.StartedAtUtc.Value).TotalMinutes;
            }

            // Nothing is persisted until this single save, so every car move, waybill advance,
            // switchlist change and the session's completion above is written together or, on
            // failure, not at all.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Completed operating session {SessionId}: {Trains} trains terminated, {Cars} cars, {SL} switchlists, {Points} points",
                command.SessionId, result.TrainsTerminated, result.TotalCarsProcessed, result.SwitchlistsCompleted, result.TotalPointsEarned);

            return result;
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, is logged with its exception and reported with
            // a generic message. A failure before the save writes nothing.
            _logger.LogError(ex, "Error completing operating session {SessionId}", command.SessionId);
            return new CompleteOperatingSessionResult
            {
                Success = false,
                ErrorMessage = "An error occurred while completing the operating session"
            };
        }
    }
}
