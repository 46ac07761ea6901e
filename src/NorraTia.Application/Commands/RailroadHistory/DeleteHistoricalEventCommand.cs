/*
 * Soft-deletes a railroad historical event: the row stays in the table and is marked with
 * DeletedAt, which the lookups in these handlers filter on. The handler finds a live event by Id,
 * stamps both timestamps, saves and logs. A missing or already deleted event, and any exception,
 * come back as a failed result instead of a throw.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailroadHistory;

/// <summary>
/// Command to soft-delete a railroad historical event.
/// </summary>
public class DeleteHistoricalEventCommand : ICommand<DeleteHistoricalEventResult>
{
    public Guid EventId { get; set; }
}

/// <summary>
/// Result of deleting a historical event.
/// </summary>
public class DeleteHistoricalEventResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for DeleteHistoricalEventCommand.
/// </summary>
public class DeleteHistoricalEventCommandHandler : ICommandHandler<DeleteHistoricalEventCommand, DeleteHistoricalEventResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<DeleteHistoricalEventCommandHandler> _logger;

    public DeleteHistoricalEventCommandHandler(
        IApplicationDbContext context,
        ILogger<DeleteHistoricalEventCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<DeleteHistoricalEventResult> HandleAsync(
        DeleteHistoricalEventCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Rows already marked deleted are excluded, so deleting the same Id a second time
            // yields "Historical event not found".
            var historicalEvent = await _context.RailroadHistoricalEvents
                .FirstOrDefaultAsync(e => e.Id == command.EventId && e.DeletedAt == null, cancellationToken);

            if (historicalEvent == null)
            {
                return new DeleteHistoricalEventResult
                {
                    Success = false,
                    ErrorMessage = "Historical event not found"
                };
            }

            // Once DeletedAt is set, the create handler's duplicate check no longer sees this row,
            // so its MonthDay and EventYear can be used again for a new event.
            historicalEvent.DeletedAt = DateTime.UtcNow;
            historicalEvent.UpdatedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Deleted railroad historical event {EventId}: {Title} ({MonthDay}/{Year})",
                historicalEvent.Id, historicalEvent.Title, historicalEvent.MonthDay, historicalEvent.EventYear);

            return new DeleteHistoricalEventResult { Success = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting historical event {EventId}", command.EventId);

            // As in the create handler, the exception's own message is returned to the caller.
            return new DeleteHistoricalEventResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
