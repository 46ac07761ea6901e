using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to manually reorder a train's consist to a specific car sequence.
/// Accepts an ordered list of car card IDs and applies sequential positions.
/// </summary>
public class ReorderConsistCommand : ICommand<ReorderConsistCommandResult>
{
    /// <summary>ID of the train to reorder.</summary>
    public Guid TrainId { get; set; }

    /// <summary>Organization ID for authorization.</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>Ordered list of car card IDs (first = position 1, etc.).</summary>
    public List<Guid> CarCardIds { get; set; } = new();
}

/// <summary>
/// Result of the ReorderConsistCommand.
/// </summary>
public class ReorderConsistCommandResult
{
    /// <summary>Whether the reorder succeeded.</summary>
    public bool Success { get; set; }

    /// <summary>Error message if the reorder failed.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Number of cars that were repositioned.</summary>
    public int CarsReordered { get; set; }
}

/// <summary>
/// Handler for ReorderConsistCommand.
/// </summary>
public class ReorderConsistCommandHandler : ICommandHandler<ReorderConsistCommand, ReorderConsistCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<ReorderConsistCommandHandler> _logger;

    public ReorderConsistCommandHandler(
        IApplicationDbContext context,
        ILogger<ReorderConsistCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<ReorderConsistCommandResult> HandleAsync(
        ReorderConsistCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var train = await _context.Trains
                .FirstOrDefaultAsync(t =>
                    t.Id == command.TrainId &&
                    t.OrganizationId == command.OrganizationId &&
                    t.DeletedAt == null,
                    cancellationToken);

            if (train == null)
            {
                return new ReorderConsistCommandResult
                {
                    Success = false,
                    ErrorMessage = "Train not found"
                };
            }

            // This check comes after the train lookup, so a missing train is reported ahead of an
            // empty list.
            if (command.CarCardIds.Count == 0)
            {
                return new ReorderConsistCommandResult
                {
                    Success = false,
                    ErrorMessage = "No car IDs provided for reorder"
                };
            }

            // Map each car card ID to its rolling stock ID
            var carCards = await _context.CarCards
                .Where(c => command.CarCardIds.Contains(c.Id) &&
                            c.OrganizationId == command.OrganizationId &&
                            c.DeletedAt == null)
                .ToDictionaryAsync(c => c.Id, c => c.RollingStockId ?? c.Id, cancellationToken);

            // ToDictionary throws if two live entries share a RollingStockId. That ends in the
            // catch block, and nothing is saved.
            var consistEntries = (await _context.TrainConsists
                .Where(tc =>
                    tc.TrainId == command.TrainId &&
                    tc.DeletedAt == null)
                .ToListAsync(cancellationToken))
                .ToDictionary(e => e.RollingStockId);

            var position = 1;
            var reordered = 0;

            // Unknown IDs, cards from other organizations and cards not in the consist are skipped
            // without using a position. For example, [A, B, C] with B absent gives A=1 and C=2.
            // Consist entries not in the list keep their current positions.
            foreach (var carCardId in command.CarCardIds)
            {
                // Resolve the CarCard Id to its RollingStockId, then find the consist entry by RollingStockId
                if (carCards.TryGetValue(carCardId, out var rollingStockId) &&
                    consistEntries.TryGetValue(rollingStockId, out var consistEntry))
                {
                    // Only entries whose position actually changes are counted, so CarsReordered
                    // can be lower than the number of matched cards.
                    if (consistEntry.Position != position)
                    {
                        consistEntry.UpdatePosition(position);
                        reordered++;
                    }

                    position++;
                }
            }

            await _context.SaveChangesAsync(cancellationToken);

            // Total is the number of requested IDs, including any that were skipped.
            _logger.LogInformation(
                "ReorderConsist completed for train {TrainName}: {Reordered} of {Total} cars repositioned",
                train.Name,
                reordered,
                command.CarCardIds.Count);

            return new ReorderConsistCommandResult
            {
                Success = true,
                CarsReordered = reordered
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reordering consist for train {TrainId}", command.TrainId);
            return new ReorderConsistCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while reordering the consist"
            };
        }
    }
}
