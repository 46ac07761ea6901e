/*
 * Generates switchlists for one train and stores them as SwitchList records with their moves. The
 * handler first confirms that the train exists, is not soft-deleted and belongs to the given
 * layout and organization, then asks the train building service for per-stop switchlists by train
 * id. Each stop becomes one SwitchList holding its pickup moves followed by its setout moves,
 * marked ready when it has any move. All of them are added to the context and written in one
 * SaveChangesAsync, and the result carries the stop DTOs, the new record ids and the summed move
 * count.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to generate switchlists for a train.
/// </summary>
public class GenerateSwitchlistCommand : ICommand<GenerateSwitchlistResult>
{
    public Guid TrainId { get; set; }
    public Guid LayoutId { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Groups the saved switchlists; when null, each call creates a new session id, so lists from
    /// separate calls never share one.
    /// </summary>
    public Guid? SessionId { get; set; }
}

/// <summary>
/// Result of switchlist generation.
/// </summary>
public class GenerateSwitchlistResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// One id per stop DTO, in the same order as Switchlists, including stops that produced no
    /// moves.
    /// </summary>
    public List<Guid> SwitchlistIds { get; set; } = new();
    public int TotalMoves { get; set; }
    public List<TrainSwitchlistDto> Switchlists { get; set; } = new();
}

/// <summary>
/// Handler for generating switchlists.
/// </summary>
public class GenerateSwitchlistCommandHandler : ICommandHandler<GenerateSwitchlistCommand, GenerateSwitchlistResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITrainBuildingService _trainBuildingService;
    private readonly ILogger<GenerateSwitchlistCommandHandler> _logger;

    public GenerateSwitchlistCommandHandler(
        IApplicationDbContext context,
        ITrainBuildingService trainBuildingService,
        ILogger<GenerateSwitchlistCommandHandler> logger)
    {
        _context = context;
        _trainBuildingService = trainBuildingService;
        _logger = logger;
    }

    public async Task<GenerateSwitchlistResult> HandleAsync(
        GenerateSwitchlistCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only this lookup checks layout and organization; the building service afterwards
            // receives just the train id.
            var train = await _context.Trains
                .FirstOrDefaultAsync(t =>
                    t.Id == command.TrainId &&
                    t.LayoutId == command.LayoutId &&
                    t.OrganizationId == command.OrganizationId &&
                    t.DeletedAt == null, cancellationToken);

            if (train == null)
            {
                return new GenerateSwitchlistResult
                {
                    Success = false,
                    ErrorMessage = "Train not found"
                };
            }

            var switchlists = await _trainBuildingService.GenerateSwitchlistsAsync(command.TrainId, cancellationToken);

            // An empty list still counts as success but writes nothing, leaving SwitchlistIds
            // empty and TotalMoves at zero.
            if (switchlists.Count == 0)
            {
                return new GenerateSwitchlistResult
                {
                    Success = true,
                    Switchlists = switchlists
                };
            }

            var result = new GenerateSwitchlistResult
            {
                Success = true,
                Switchlists = switchlists
            };

            // Persist switchlists as SwitchList records
            var sessionId = command.SessionId ?? Guid.NewGuid();

            // Every stop in this call is stored under the one session id chosen above, e.g. three
            // stops with a null SessionId give three records sharing a single new id.
            foreach (var stopSwitchlist in switchlists)
            {
                // The record name joins train and stop, e.g. train "Local 12" at stop "Mill" gives
                // "Local 12 - Mill".
                var switchlist = SwitchList.Create(
                    command.OrganizationId,
                    sessionId,
                    $"{train.Name} - {stopSwitchlist.StopName}",
                    train.Name,
                    train.TrainType);

                switchlist.SetLayoutId(command.LayoutId);
                switchlist.SetTrainDetails(null, null, null, stopSwitchlist.StopName);

                // Add pickup moves (cars picked up = industry moves to destination)
                foreach (var pickup in stopSwitchlist.Pickups)
                {
                    // Pickups are stored with the IndustryMove type and no track, while setouts
                    // below carry their track designation.
                    var move = SwitchMove.CreateIndustryMove(
                        switchlist.Id,
                        SwitchMoveType.IndustryMove,
                        pickup.ReportingMarks,
                        null,
                        null,
                        pickup.CarCardId);
                    move.SetCarDetails(pickup.AarCarType, pickup.Cargo, pickup.IsLoaded);
                    switchlist.AddMove(move);
                }

                // Add setout moves onto their tracks
                foreach (var setout in stopSwitchlist.Setouts)
                {
                    var move = SwitchMove.CreateIndustryMove(
                        switchlist.Id,
                        SwitchMoveType.Setout,
                        setout.ReportingMarks,
                        null,
                        setout.TrackDesignation,
                        setout.CarCardId);
                    move.SetCarDetails(setout.AarCarType, setout.Cargo, setout.IsLoaded);
                    switchlist.AddMove(move);
                }

                // A stop with neither pickups nor setouts is still saved, but it is not marked
                // ready.
                if (switchlist.TotalMoves > 0)
                {
                    switchlist.MarkReady();
                }

                // Adding only tracks the record. Nothing is written until the single save after
                // the loop, so an exception inside the loop leaves none of this call's switchlists
                // saved.
                _context.SwitchLists.Add(switchlist);
                result.SwitchlistIds.Add(switchlist.Id);
                result.TotalMoves += switchlist.TotalMoves;
            }

            // One save writes every switchlist and its moves together, after all ids and move
            // totals have been collected.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Generated {Count} switchlists with {Moves} moves for train {TrainName}",
                result.SwitchlistIds.Count, result.TotalMoves, train.Name);

            return result;
        }
        catch (Exception ex)
        {
            // The train id and exception go to the log; the caller gets only the generic message
            // below, with no ids or moves.
            _logger.LogError(ex, "Error generating switchlists for train {TrainId}", command.TrainId);
            return new GenerateSwitchlistResult
            {
                Success = false,
                ErrorMessage = "An error occurred while generating switchlists"
            };
        }
    }
}
