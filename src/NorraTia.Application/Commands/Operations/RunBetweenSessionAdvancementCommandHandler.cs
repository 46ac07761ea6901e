using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Services.RailCommand.Manufacturing;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Advances a layout's cars one step between sessions, with no user-facing session running.
/// A pickup completes (the car leaves the industry); a hold car becomes a pickup; a set-out
/// car goes on hold; an off-spot car is set out again as far as the industry's spotting
/// capacity allows.
/// Then one economy cycle runs, so traffic keeps building.
/// </summary>
public class RunBetweenSessionAdvancementCommandHandler : ICommandHandler<RunBetweenSessionAdvancementCommand, BetweenSessionAdvancementResult>
{
    private readonly IApplicationDbContext _context;
    private readonly IManufacturingExecutionService _manufacturingExecution;
    private readonly ILogger<RunBetweenSessionAdvancementCommandHandler> _logger;

    public RunBetweenSessionAdvancementCommandHandler(
        IApplicationDbContext context,
        IManufacturingExecutionService manufacturingExecution,
        ILogger<RunBetweenSessionAdvancementCommandHandler> logger)
    {
        _context = context;
        _manufacturingExecution = manufacturingExecution;
        _logger = logger;
    }

    public async Task<BetweenSessionAdvancementResult> HandleAsync(
        RunBetweenSessionAdvancementCommand command,
        CancellationToken cancellationToken = default)
    {
        // Guid.Empty is rejected before any query, so an unset id never reaches the database.
        if (command.LayoutId == Guid.Empty)
            return new BetweenSessionAdvancementResult { Success = false, ErrorMessage = "LayoutId is required." };
        if (command.OrganizationId == Guid.Empty)
            return new BetweenSessionAdvancementResult { Success = false, ErrorMessage = "OrganizationId is required." };

        try
        {
            // Only cars at an industry with a pocket state participate. The waybill is
            // included because completing a pickup advances its cycle.
            var cards = await _context.CarCards
                .Include(c => c.CurrentWaybill)
                .Where(c => c.LayoutId == command.LayoutId
                    && c.OrganizationId == command.OrganizationId
                    && c.DeletedAt == null
                    && c.CurrentLocationId != null
                    && c.PocketState != null)
                .ToListAsync(cancellationToken);

            var industryIds = cards.Where(c => c.CurrentLocationId.HasValue).Select(c => c.CurrentLocationId!.Value).Distinct().ToList();
            var industries = await _context.LayoutIndustries
                .Where(i => industryIds.Contains(i.Id)
                    && i.OrganizationId == command.OrganizationId
                    && i.DeletedAt == null)
                .ToDictionaryAsync(i => i.Id, cancellationToken);

            // Success is set up front; any exception below replaces this result with a failed one.
            var result = new BetweenSessionAdvancementResult { Success = true };

            // (a) pickups complete: the car leaves the industry and its pocket state clears
            foreach (var card in cards.Where(c => c.PocketState == IndustryPocketState.PickUp))
            {
                // The waybill moves on to its next cycle.
                card.CurrentWaybill?.AdvanceCycle();
                // Clearing the location also means this car is not counted as spotted in step (d).
                card.MoveTo(null, null);             // placed back into the fleet
                card.SetPocketState(null);           // completed
                result.CardsPickedUp++;
            }

            // (b) hold cars become pickups: hold -> pick up
            foreach (var card in cards.Where(c => c.PocketState == IndustryPocketState.HoldIndustry))
            {
                card.SetPocketState(IndustryPocketState.PickUp);
                result.CardsHoldToPickUp++;
            }

            // (c) set-out cars go on hold: set out -> hold
            foreach (var card in cards.Where(c => c.PocketState == IndustryPocketState.SetOut))
            {
                card.SetPocketState(IndustryPocketState.HoldIndustry);
                result.CardsSetOutToHold++;
            }

            // (d) off-spot cars return to set out, oldest move first, as far as the
            // industry's spotting capacity allows (set-out and hold cars take up spots).
            foreach (var group in cards.Where(c => c.PocketState == IndustryPocketState.OffSpot && c.CurrentLocationId != null)
                .GroupBy(c => c.CurrentLocationId!.Value))
            {
                // An industry that is deleted or belongs to another organization is missing from
                // the dictionary, so its off-spot cars stay off-spot.
                if (!industries.TryGetValue(group.Key, out var industry)) continue;
                // This count runs after step (c), so cars just moved from set out to hold still
                // take a spot. Cars just moved from hold to pick up do not.
                var spotted = cards.Count(c => c.CurrentLocationId == industry.Id
                    && (c.PocketState == IndustryPocketState.SetOut || c.PocketState == IndustryPocketState.HoldIndustry));
                var capacity = industry.SpottingCapacity;
                // A null capacity means no limit. Math.Max keeps an over-full industry at zero
                // free slots rather than a negative number. For example, capacity 3 with 2 spotted
                // leaves 1 slot, and capacity 2 with 3 spotted leaves 0.
                var slotsFree = capacity.HasValue ? Math.Max(0, capacity.Value - spotted) : int.MaxValue;
                // The earliest LastMovedAt goes first. A car with no LastMovedAt sorts last, so it
                // only returns when slots remain.
                foreach (var card in group.OrderBy(c => c.LastMovedAt ?? DateTime.MaxValue))
                {
                    if (slotsFree <= 0) break;
                    card.SetPocketState(IndustryPocketState.SetOut);
                    result.CardsOffSpotToSetOut++;
                    slotsFree--;
                }
            }

            // (e) one economy cycle: traffic between industries keeps building. The next
            // cycle ordinal continues whatever the layout already has.
            var lastCycle = await _context.OperationsEvents
                .Where(e => e.LayoutId == command.LayoutId
                    && e.OrganizationId == command.OrganizationId
                    && e.EventType == OperationsEventType.EconomyCycleCompleted)
                .LongCountAsync(cancellationToken);

            var cycleResult = await _manufacturingExecution.ExecuteCycleAsync(
                command.LayoutId,
                command.OrganizationId,
                cycleOrdinal: lastCycle + 1,
                cancellationToken);

            // The card changes and whatever the cycle leaves tracked are saved in one call, after
            // the cycle. If the cycle throws, this save is never reached.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Between-session advancement for layout {LayoutId} org {OrganizationId}: PickedUp={PickedUp} Hold→PickUp={HoldToPickUp} SetOut→Hold={SetOutToHold} OffSpot→SetOut={OffSpotToSetOut}; economy cycle {CycleOrdinal}: {ChainsProcessed} chains, {EventsEmitted} freight events",
                command.LayoutId, command.OrganizationId,
                result.CardsPickedUp, result.CardsHoldToPickUp, result.CardsSetOutToHold, result.CardsOffSpotToSetOut,
                cycleResult.CycleOrdinal, cycleResult.ChainsProcessed, cycleResult.EventsEmitted);

            return result;
        }
        catch (Exception ex)
        {
            // The full exception goes only to the log. The caller gets a generic message.
            _logger.LogError(ex,
                "Error running between-session advancement for layout {LayoutId} org {OrganizationId}",
                command.LayoutId, command.OrganizationId);

            return new BetweenSessionAdvancementResult
            {
                Success = false,
                ErrorMessage = "An error occurred while running between-session advancement."
            };
        }
    }
}
