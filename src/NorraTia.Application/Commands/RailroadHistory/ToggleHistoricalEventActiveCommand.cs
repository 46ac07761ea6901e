/*
 * Sets a historical event that is not soft-deleted to active or inactive. The handler loads the
 * event by id, calls Activate when the command's IsActive is true and Deactivate otherwise, saves,
 * and returns the entity's resulting state. A missing event and any exception are both reported
 * through the result with Success = false instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailroadHistory;

public class ToggleHistoricalEventActiveCommand : ICommand<ToggleHistoricalEventActiveResult>
{
    public Guid EventId { get; set; }
    /// <summary>
    /// This is the wanted state, not a flip request: sending true to an already active event calls
    /// Activate again.
    /// </summary>
    public bool IsActive { get; set; }
}

public class ToggleHistoricalEventActiveResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Read back from the entity after Activate or Deactivate, not copied from the command.
    /// </summary>
    public bool IsActive { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ToggleHistoricalEventActiveCommandHandler : ICommandHandler<ToggleHistoricalEventActiveCommand, ToggleHistoricalEventActiveResult>
{
    private readonly IApplicationDbContext _context;
    private readonly Microsoft.Extensions.Logging.ILogger<ToggleHistoricalEventActiveCommandHandler> _logger;

    public ToggleHistoricalEventActiveCommandHandler(IApplicationDbContext context, Microsoft.Extensions.Logging.ILogger<ToggleHistoricalEventActiveCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<ToggleHistoricalEventActiveResult> HandleAsync(ToggleHistoricalEventActiveCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Soft-deleted events are filtered out, so they get the same "not found" result as ids
            // that do not exist.
            var historicalEvent = await _context.RailroadHistoricalEvents
                .FirstOrDefaultAsync(e => e.Id == command.EventId && e.DeletedAt == null, cancellationToken);

            if (historicalEvent == null)
            {
                return new ToggleHistoricalEventActiveResult
                {
                    Success = false,
                    ErrorMessage = "Historical event not found"
                };
            }

            if (command.IsActive)
            {
                historicalEvent.Activate();
            }
            else
            {
                historicalEvent.Deactivate();
            }

            // Saved before logging, so the log line appears only after the change was stored.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "{Action} railroad historical event {EventId}: {Title}",
                command.IsActive ? "Activated" : "Deactivated",
                historicalEvent.Id, historicalEvent.Title);

            return new ToggleHistoricalEventActiveResult
            {
                Success = true,
                IsActive = historicalEvent.IsActive
            };
        }
        catch (Exception ex)
        {
            // The exception message goes back to the caller in ErrorMessage.
            _logger.LogError(ex, "Error toggling active status for historical event {EventId}", command.EventId);
            return new ToggleHistoricalEventActiveResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
