/*
 * Builds switchlists, which are ordered lists of car moves for a train, from pending car work
 * found in the database, and then drives each switchlist through its states.
 * GenerateSwitchlistAsync creates a SwitchList entity and calls GetPendingWorkInternalAsync to
 * find industries with cars to pull or spot. It turns each pending car into a SwitchMove, up to a
 * cap, and then saves. The other lookups load a switchlist by id, skipping soft-deleted rows
 * (DeletedAt set), call one method on the entity, and save. All methods share the injected
 * context, so changes made to loaded entities persist only through its SaveChangesAsync. Methods
 * returning SwitchlistGenerationResult turn caught exceptions into error results instead of
 * rethrowing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for generating and managing switchlists
/// </summary>
public class SwitchlistGeneratorService : ISwitchlistGeneratorService
{
    /// <summary>
    /// Every query and save goes through this context, so entities loaded by one call are changed
    /// in place and written by the SaveChangesAsync that follows in the same method.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly ILogger<SwitchlistGeneratorService> _logger;

    // Point calculation constants
    private const int BasePointsPerMove = 10;
    /// <summary>
    /// Used only by CalculatePointsAsync, where each completed move earns DifficultyLevel times
    /// this value on top of BasePointsPerMove. For example, level 3 adds 15 points per move to the
    /// base 10.
    /// </summary>
    private const int DifficultyMultiplier = 5;

    public SwitchlistGeneratorService(
        IApplicationDbContext context,
        ILogger<SwitchlistGeneratorService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Builds the entity first and looks up pending work second. The switchlist is added to the
    /// context only once at least one move exists, so a run that finds no work writes nothing. Any
    /// exception from creation, querying or saving is logged, and the caller receives only a
    /// generic error message.
    /// </summary>
    public async Task<SwitchlistGenerationResult> GenerateSwitchlistAsync(
        GenerateSwitchlistRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Create the switchlist
            var switchlist = SwitchList.Create(
                request.OrganizationId,
                request.OpsSessionId,
                request.TrainName ?? request.TrainSymbol,
                request.TrainSymbol,
                request.TrainType);

            // Set additional properties
            if (request.LayoutId.HasValue)
            {
                // Without a LayoutId the pending-work lookup returns nothing, so generation then
                // ends with the "No pending work" error.
                switchlist.SetLayoutId(request.LayoutId.Value);
            }

            if (request.OriginLocation != null || request.TerminatingLocation != null)
            {
                // Called when either location is given; the first two arguments are always passed
                // as null here.
                switchlist.SetTrainDetails(null, null,
                    request.OriginLocation, request.TerminatingLocation);
            }

            if (request.ScheduledDeparture.HasValue)
            {
                // Only the departure is supplied; the second schedule argument is left null.
                switchlist.SetSchedule(request.ScheduledDeparture, null);
            }

            // Levels of 1 or below are not passed on, so the entity keeps whatever difficulty
            // SwitchList.Create gave it.
            if (request.DifficultyLevel > 1)
            {
                switchlist.SetDifficulty(request.DifficultyLevel);
            }

            if (!string.IsNullOrEmpty(request.Era))
            {
                // Skipped for both null and empty strings.
                switchlist.SetEra(request.Era);
            }

            // Get pending work at industries
            var pendingWork = await GetPendingWorkInternalAsync(
                request.LayoutId,
                request.SpecificIndustryIds,
                cancellationToken);

            // Generate moves for each industry with pending work
            int movesAdded = 0;
            // The cap counts moves across all industries, not per industry. Pending work comes
            // back busiest industry first, so with a cap of 20 and industries holding 15 and 12
            // cars, all 15 come from the first and 5 from the second. A cap of 0 or less adds
            // nothing and ends in the "No pending work" error.
            int maxMoves = request.MaxMoves ?? 20; // Default max 20 moves per switchlist

            foreach (var industry in pendingWork)
            {
                // Needed in addition to the inner check, because the inner break leaves only the
                // car loop.
                if (movesAdded >= maxMoves)
                    break;

                foreach (var car in industry.PendingCars)
                {
                    if (movesAdded >= maxMoves)
                        break;

                    // The move type comes straight from the pending work, so it is either
                    // PullEmpty or SpotIndustry. No track designation is passed here.
                    var move = SwitchMove.CreateIndustryMove(
                        switchlist.Id,
                        car.WorkType,
                        car.ReportingMarks,
                        industry.IndustryId,
                        null,
                        car.CarCardId);

                    // Only commodity and loaded state are copied from the pending work; the first
                    // detail argument is left null.
                    move.SetCarDetails(null, car.Commodity, car.IsLoaded);
                    switchlist.AddMove(move);
                    movesAdded++;
                }
            }

            // Also reached when no layout was given or every industry filter matched nothing,
            // since all of these yield an empty work list.
            if (movesAdded == 0)
            {
                return SwitchlistGenerationResult.Error(
                    "No pending work found for switchlist generation");
            }

            // Save the switchlist
            _context.SwitchLists.Add(switchlist);
            // This is the only save in the method, made after all moves have been attached to the
            // entity.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Generated switchlist {TrainSymbol} with {MoveCount} moves for layout {LayoutId}",
                switchlist.TrainSymbol, movesAdded, request.LayoutId);

            return SwitchlistGenerationResult.Ok(switchlist);
        }
        catch (Exception ex)
        {
            // The exception text is only logged; callers always see the same fixed message.
            _logger.LogError(ex, "Error generating switchlist for train {TrainSymbol}", request.TrainSymbol);
            return SwitchlistGenerationResult.Error("Failed to generate switchlist");
        }
    }

    /// <summary>
    /// Public entry with no industry filter. It returns the same busiest-first list that generation
    /// uses.
    /// </summary>
    public async Task<List<IndustryWorkSummary>> GetPendingWorkAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        return await GetPendingWorkInternalAsync(layoutId, null, cancellationToken);
    }

    /// <summary>
    /// For each active industry in the layout, this collects cars to pull (cars located there with
    /// a waybill ready for pickup or empty return) and cars to spot (cars elsewhere whose current
    /// loaded waybill step ends there). It issues one car query per industry, one waybill query per
    /// car found there, one waybill query per industry, and one car query per matching waybill.
    /// </summary>
    private async Task<List<IndustryWorkSummary>> GetPendingWorkInternalAsync(
        Guid? layoutId,
        List<Guid>? specificIndustryIds,
        CancellationToken cancellationToken)
    {
        var result = new List<IndustryWorkSummary>();

        // A null layout yields an empty list before any query is made.
        if (!layoutId.HasValue)
            return new List<IndustryWorkSummary>();

        // Get industries for the layout
        var industries = _context.LayoutIndustries
            .Where(i => i.LayoutId == layoutId.Value && i.DeletedAt == null);

        // A null or empty id list means no filter at all, rather than matching no industries.
        if (specificIndustryIds != null && specificIndustryIds.Count > 0)
        {
            // EF Core translates Contains on an in-memory list into an IN condition in the SQL
            // query.
            industries = industries.Where(i => specificIndustryIds.Contains(i.Id));
        }

        // The query is run here so that the per-industry queries below run one after another on
        // the same context.
        var industryList = await industries.ToListAsync(cancellationToken);

        foreach (var industry in industryList)
        {
            // Find cars with pending work at this industry
            var carsAtIndustry = await _context.CarCards
                .Where(c => c.CurrentLocationId == industry.Id
                         && c.Status == CarCardStatus.InTransit
                         && c.DeletedAt == null)
                .ToListAsync(cancellationToken);

            var pendingCars = new List<PendingCarWork>();

            // Check for pulls (cars at this industry ready to leave)
            foreach (var car in carsAtIndustry)
            {
                // The first non-deleted waybill found for the car is treated as its active one.
                // Cars with no such waybill produce no work.
                var activeWaybill = await _context.Waybills
                    .FirstOrDefaultAsync(w => w.CarCardId == car.Id
                                           && w.DeletedAt == null,
                                      cancellationToken);

                if (activeWaybill != null)
                {
                    // Check if ready for pickup or empty return
                    if (activeWaybill.IsReadyForPickup() || activeWaybill.NeedsEmptyReturn())
                    {
                        // Both the ready-for-pickup case and the empty-return case are recorded as
                        // PullEmpty. Loaded state comes from the waybill's current step and is
                        // false when there is no current step.
                        pendingCars.Add(new PendingCarWork
                        {
                            CarCardId = car.Id,
                            ReportingMarks = car.ReportingMarks,
                            WorkType = SwitchMoveType.PullEmpty,
                            Commodity = activeWaybill.Commodity,
                            IsLoaded = activeWaybill.CurrentStep?.IsLoaded ?? false,
                            WaybillId = activeWaybill.Id
                        });
                    }
                }
            }

            // Check for spots (loaded cars headed to this industry)
            var waybillsAtIndustry = await _context.Waybills
                .Include(w => w.DestinationIndustry)
                .Where(w => w.LayoutId == layoutId
                         && w.CarCardId != null
                         && w.DeletedAt == null
                         && w.Steps.Any(s => s.StepNumber == w.CurrentStepNumber
                                          && s.DeletedAt == null
                                          && s.IsLoaded
                                          && s.DestinationIndustryId == industry.Id))
                .ToListAsync(cancellationToken);

            // The query above keeps waybills in this layout whose current step is loaded, not
            // deleted, and destined for this industry. Each such waybill becomes a candidate spot.
            foreach (var waybill in waybillsAtIndustry)
            {
                // The car must exist, not be deleted, and not already sit at this industry, so
                // cars already spotted are not scheduled again.
                var car = await _context.CarCards
                    .FirstOrDefaultAsync(c => c.Id == waybill.CarCardId
                                           && c.CurrentLocationId != industry.Id // Not already at industry
                                           && c.DeletedAt == null,
                                      cancellationToken);

                if (car != null)
                {
                    // Spot entries are always marked loaded, because the waybill query admitted
                    // only loaded steps.
                    pendingCars.Add(new PendingCarWork
                    {
                        CarCardId = car.Id,
                        ReportingMarks = car.ReportingMarks,
                        WorkType = SwitchMoveType.SpotIndustry,
                        Commodity = waybill.Commodity,
                        IsLoaded = true,
                        WaybillId = waybill.Id
                    });
                }
            }

            // Industries with no pull or spot work are left out of the result entirely.
            if (pendingCars.Count > 0)
            {
                // Location falls back to the industry name when no track designation is set. Every
                // pending car is either SpotIndustry or PullEmpty, so the two counts add up to
                // PendingCars.Count.
                result.Add(new IndustryWorkSummary
                {
                    IndustryId = industry.Id,
                    IndustryName = industry.Name,
                    Location = industry.TrackDesignation ?? industry.Name,
                    CarsToSpot = pendingCars.Count(c => c.WorkType == SwitchMoveType.SpotIndustry),
                    CarsToPull = pendingCars.Count(c => c.WorkType == SwitchMoveType.PullEmpty),
                    PendingCars = pendingCars
                });
            }
        }

        // Sort by priority (most work first)
        return result.OrderByDescending(i => i.CarsToSpot + i.CarsToPull).ToList();
    }

    /// <summary>
    /// Unlike the result-returning methods, this one throws when the switchlist is missing and does
    /// not catch exceptions. Pending pulls are numbered first, then pending spots, each group
    /// ordered by IndustryId. For example, two pulls and three spots become 1–2 and 3–5. Moves of
    /// other types or statuses keep their existing numbers, and the switchlist's status is not
    /// checked.
    /// </summary>
    public async Task<SwitchList> OptimizeMoveSequenceAsync(
        Guid switchlistId,
        CancellationToken cancellationToken = default)
    {
        var switchlist = await _context.SwitchLists
            .Include(s => s.Moves)
            .FirstOrDefaultAsync(s => s.Id == switchlistId && s.DeletedAt == null, cancellationToken);

        if (switchlist == null)
        {
            throw new InvalidOperationException("Switchlist not found");
        }

        // Get industry work moves and group by industry
        var industryMoves = switchlist.Moves
            .Where(m => m.MoveType == SwitchMoveType.SpotIndustry && m.Status == SwitchMoveStatus.Pending)
            .OrderBy(m => m.IndustryId)
            .ToList();

        // Pulls are gathered separately so they can be numbered ahead of the spots, even when both
        // serve the same industry.
        var pullMoves = switchlist.Moves
            .Where(m => m.MoveType == SwitchMoveType.PullEmpty && m.Status == SwitchMoveStatus.Pending)
            .OrderBy(m => m.IndustryId)
            .ToList();

        // Simple optimization: group by industry
        var optimizedSequence = 1;

        foreach (var move in pullMoves)
        {
            move.SetSequenceNumber(optimizedSequence++);
        }

        foreach (var move in industryMoves)
        {
            move.SetSequenceNumber(optimizedSequence++);
        }

        // The sequence changes are made on tracked moves, so this save writes them.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Optimized move sequence for switchlist {SwitchlistId}", switchlistId);

        return switchlist;
    }

    /// <summary>
    /// Adds one manual move to a Draft switchlist, checking first that the switchlist exists and
    /// then that the car card exists. The industry id is not looked up here.
    /// </summary>
    public async Task<SwitchlistGenerationResult> AddMoveToSwitchlistAsync(
        Guid switchlistId,
        AddMoveRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var switchlist = await _context.SwitchLists
                .Include(s => s.Moves)
                .FirstOrDefaultAsync(s => s.Id == switchlistId && s.DeletedAt == null, cancellationToken);

            if (switchlist == null)
            {
                return SwitchlistGenerationResult.Error("Switchlist not found");
            }

            // Any status other than Draft is rejected before the car card is even queried.
            if (switchlist.Status != SwitchListStatus.Draft)
            {
                return SwitchlistGenerationResult.Error("Can only add moves to draft switchlists");
            }

            var carCard = await _context.CarCards
                .FirstOrDefaultAsync(c => c.Id == request.CarCardId && c.DeletedAt == null, cancellationToken);

            if (carCard == null)
            {
                return SwitchlistGenerationResult.Error("Car card not found");
            }

            // Reporting marks are taken from the stored car card, not from the request.
            var move = SwitchMove.CreateIndustryMove(
                switchlistId,
                request.MoveType,
                carCard.ReportingMarks,
                request.IndustryId,
                request.TrackDesignation,
                request.CarCardId);

            if (!string.IsNullOrEmpty(request.SpecialInstructions))
            {
                // Null or empty instructions are skipped.
                move.SetSpecialInstructions(request.SpecialInstructions);
            }

            switchlist.AddMove(move);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Added move for {ReportingMarks} to switchlist {SwitchlistId}",
                carCard.ReportingMarks, switchlistId);

            return SwitchlistGenerationResult.Ok(switchlist);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding move to switchlist {SwitchlistId}", switchlistId);
            return SwitchlistGenerationResult.Error("Failed to add move to switchlist");
        }
    }

    /// <summary>
    /// Moves can be removed only from Draft switchlists. The move is deleted through the
    /// SwitchMoves set, not through the switchlist entity.
    /// </summary>
    public async Task<SwitchlistGenerationResult> RemoveMoveFromSwitchlistAsync(
        Guid switchlistId,
        Guid moveId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var switchlist = await _context.SwitchLists
                .Include(s => s.Moves)
                .FirstOrDefaultAsync(s => s.Id == switchlistId && s.DeletedAt == null, cancellationToken);

            if (switchlist == null)
            {
                return SwitchlistGenerationResult.Error("Switchlist not found");
            }

            if (switchlist.Status != SwitchListStatus.Draft)
            {
                return SwitchlistGenerationResult.Error("Can only remove moves from draft switchlists");
            }

            // The search covers only this switchlist's loaded moves, so a move id belonging to
            // another switchlist yields "Move not found".
            var move = switchlist.Moves.FirstOrDefault(m => m.Id == moveId);
            if (move == null)
            {
                return SwitchlistGenerationResult.Error("Move not found in switchlist");
            }

            _context.SwitchMoves.Remove(move);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Removed move {MoveId} from switchlist {SwitchlistId}",
                moveId, switchlistId);

            return SwitchlistGenerationResult.Ok(switchlist);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing move from switchlist {SwitchlistId}", switchlistId);
            return SwitchlistGenerationResult.Error("Failed to remove move from switchlist");
        }
    }

    /// <summary>
    /// Returns null when the switchlist is missing or soft-deleted. The filtered Include loads
    /// moves already ordered by SequenceNumber.
    /// </summary>
    public async Task<SwitchList?> GetSwitchlistAsync(
        Guid switchlistId,
        CancellationToken cancellationToken = default)
    {
        return await _context.SwitchLists
            .Include(s => s.Moves.OrderBy(m => m.SequenceNumber))
            .FirstOrDefaultAsync(s => s.Id == switchlistId && s.DeletedAt == null, cancellationToken);
    }

    /// <summary>
    /// A switchlist counts as active here when it is neither Completed nor Cancelled, which
    /// includes Draft. Lists are ordered by ScheduledDeparture; their moves are loaded without
    /// ordering.
    /// </summary>
    public async Task<List<SwitchList>> GetActiveSwitchlistsAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        return await _context.SwitchLists
            .Include(s => s.Moves)
            .Where(s => s.LayoutId == layoutId
                     && s.Status != SwitchListStatus.Completed
                     && s.Status != SwitchListStatus.Cancelled
                     && s.DeletedAt == null)
            .OrderBy(s => s.ScheduledDeparture)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Rule violations raised by the entity as InvalidOperationException come back with their own
    /// message and are not logged. Any other exception is logged and reported with a fixed message.
    /// </summary>
    public async Task<SwitchlistGenerationResult> MarkSwitchlistReadyAsync(
        Guid switchlistId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var switchlist = await _context.SwitchLists
                .Include(s => s.Moves)
                .FirstOrDefaultAsync(s => s.Id == switchlistId && s.DeletedAt == null, cancellationToken);

            if (switchlist == null)
            {
                return SwitchlistGenerationResult.Error("Switchlist not found");
            }

            // The moves are loaded first so the entity's MarkReady can see them.
            switchlist.MarkReady();
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Marked switchlist {SwitchlistId} as ready", switchlistId);

            return SwitchlistGenerationResult.Ok(switchlist);
        }
        catch (InvalidOperationException ex)
        {
            return SwitchlistGenerationResult.Error(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error marking switchlist {SwitchlistId} as ready", switchlistId);
            return SwitchlistGenerationResult.Error("Failed to mark switchlist as ready");
        }
    }

    /// <summary>
    /// Loads the switchlist without its moves before calling Start. Errors are mapped the same way
    /// as in MarkSwitchlistReadyAsync.
    /// </summary>
    public async Task<SwitchlistGenerationResult> StartSwitchlistAsync(
        Guid switchlistId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var switchlist = await _context.SwitchLists
                .FirstOrDefaultAsync(s => s.Id == switchlistId && s.DeletedAt == null, cancellationToken);

            if (switchlist == null)
            {
                return SwitchlistGenerationResult.Error("Switchlist not found");
            }

            switchlist.Start();
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Started work on switchlist {SwitchlistId}", switchlistId);

            return SwitchlistGenerationResult.Ok(switchlist);
        }
        catch (InvalidOperationException ex)
        {
            return SwitchlistGenerationResult.Error(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting switchlist {SwitchlistId}", switchlistId);
            return SwitchlistGenerationResult.Error("Failed to start switchlist");
        }
    }

    /// <summary>
    /// Moves are included so the entity can find the move by id. An InvalidOperationException from
    /// CompleteMove is passed back as its message.
    /// </summary>
    public async Task<SwitchlistGenerationResult> CompleteMoveAsync(
        Guid switchlistId,
        Guid moveId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var switchlist = await _context.SwitchLists
                .Include(s => s.Moves)
                .FirstOrDefaultAsync(s => s.Id == switchlistId && s.DeletedAt == null, cancellationToken);

            if (switchlist == null)
            {
                return SwitchlistGenerationResult.Error("Switchlist not found");
            }

            switchlist.CompleteMove(moveId);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Completed move {MoveId} on switchlist {SwitchlistId}",
                moveId, switchlistId);

            return SwitchlistGenerationResult.Ok(switchlist);
        }
        catch (InvalidOperationException ex)
        {
            return SwitchlistGenerationResult.Error(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error completing move {MoveId} on switchlist {SwitchlistId}",
                moveId, switchlistId);
            return SwitchlistGenerationResult.Error("Failed to complete move");
        }
    }

    /// <summary>
    /// The reason may be null; the log then records placeholder text, while the entity receives
    /// null.
    /// </summary>
    public async Task<SwitchlistGenerationResult> CancelSwitchlistAsync(
        Guid switchlistId,
        string? reason = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var switchlist = await _context.SwitchLists
                .FirstOrDefaultAsync(s => s.Id == switchlistId && s.DeletedAt == null, cancellationToken);

            if (switchlist == null)
            {
                return SwitchlistGenerationResult.Error("Switchlist not found");
            }

            switchlist.Cancel(reason);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Cancelled switchlist {SwitchlistId}: {Reason}",
                switchlistId, reason ?? "No reason provided");

            return SwitchlistGenerationResult.Ok(switchlist);
        }
        catch (InvalidOperationException ex)
        {
            return SwitchlistGenerationResult.Error(ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error cancelling switchlist {SwitchlistId}", switchlistId);
            return SwitchlistGenerationResult.Error("Failed to cancel switchlist");
        }
    }

    /// <summary>
    /// Returns 0 for a missing or soft-deleted switchlist, the same as for one with no completed
    /// moves. For example, 4 completed moves at difficulty 3, with 60 estimated and 50 actual
    /// minutes, give 40 + 60 + 20 = 120.
    /// </summary>
    public async Task<int> CalculatePointsAsync(
        Guid switchlistId,
        CancellationToken cancellationToken = default)
    {
        var switchlist = await _context.SwitchLists
            .Include(s => s.Moves)
            .FirstOrDefaultAsync(s => s.Id == switchlistId && s.DeletedAt == null, cancellationToken);

        if (switchlist == null)
        {
            return 0;
        }

        // Base points for completed moves
        var completedMoves = switchlist.Moves.Count(m => m.Status == SwitchMoveStatus.Completed);
        var basePoints = completedMoves * BasePointsPerMove;

        // Difficulty bonus
        var difficultyBonus = switchlist.DifficultyLevel * DifficultyMultiplier * completedMoves;

        // Time bonus for finishing under the estimate
        var timeBonus = 0;
        // Both times must be recorded. Finishing on or over the estimate earns no bonus and no
        // penalty; each minute under the estimate earns 2 points.
        if (switchlist.EstimatedMinutes.HasValue && switchlist.ActualMinutes.HasValue)
        {
            if (switchlist.ActualMinutes.Value < switchlist.EstimatedMinutes.Value)
            {
                timeBonus = (switchlist.EstimatedMinutes.Value - switchlist.ActualMinutes.Value) * 2;
            }
        }

        return basePoints + difficultyBonus + timeBonus;
    }
}
