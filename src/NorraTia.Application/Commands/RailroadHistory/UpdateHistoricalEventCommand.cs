/*
 * Replaces the editable details and the priority of a historical event that is not soft-deleted.
 * The handler loads the event by id, passes every command field to UpdateDetails, sets the
 * priority, and stores both changes with one SaveChangesAsync. A missing event or any exception is
 * returned as Success = false with a message.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailroadHistory;

/// <summary>
/// The handler passes every property on as given and skips none, so a caller must send the full set
/// of values, not just the changed ones.
/// </summary>
public class UpdateHistoricalEventCommand : ICommand<UpdateHistoricalEventResult>
{
    public Guid EventId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string ShortDescription { get; set; } = string.Empty;
    public string DetailedDescription { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 0 when the caller leaves it unset, and that 0 is passed to SetPriority.
    /// </summary>
    public int Priority { get; set; }
    public string? Location { get; set; }
    public string? RailroadName { get; set; }
    public string? Country { get; set; }
    public string? EventType { get; set; }
    public string? Keywords { get; set; }
    /// <summary>
    /// SourceUrls and SourceUrl are separate values and go into separate UpdateDetails arguments.
    /// </summary>
    public string? SourceUrls { get; set; }
    public string? SourceUrl { get; set; }
    public string? SourceAttribution { get; set; }
    public string? ImageUrl { get; set; }
}

public class UpdateHistoricalEventResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateHistoricalEventCommandHandler : ICommandHandler<UpdateHistoricalEventCommand, UpdateHistoricalEventResult>
{
    private readonly IApplicationDbContext _context;
    private readonly Microsoft.Extensions.Logging.ILogger<UpdateHistoricalEventCommandHandler> _logger;

    public UpdateHistoricalEventCommandHandler(IApplicationDbContext context, Microsoft.Extensions.Logging.ILogger<UpdateHistoricalEventCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<UpdateHistoricalEventResult> HandleAsync(UpdateHistoricalEventCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Soft-deleted events are excluded, so they cannot be edited through this handler and
            // yield "not found".
            var historicalEvent = await _context.RailroadHistoricalEvents
                .FirstOrDefaultAsync(e => e.Id == command.EventId && e.DeletedAt == null, cancellationToken);

            if (historicalEvent == null)
            {
                return new UpdateHistoricalEventResult
                {
                    Success = false,
                    ErrorMessage = "Historical event not found"
                };
            }

            // Update details
            historicalEvent.UpdateDetails(
                command.Title,
                command.ShortDescription,
                command.DetailedDescription,
                command.EventType,
                command.RailroadName,
                command.Location,
                command.Country,
                command.Keywords,
                command.SourceUrls,
                command.SourceUrl,
                command.SourceAttribution,
                command.ImageUrl);

            // Update priority
            historicalEvent.SetPriority(command.Priority);

            // Details and priority are saved together; if UpdateDetails or SetPriority throws
            // first, the catch runs and nothing is written.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated railroad historical event {EventId}: {Title}",
                historicalEvent.Id, historicalEvent.Title);

            return new UpdateHistoricalEventResult { Success = true };
        }
        catch (Exception ex)
        {
            // The exception is logged with the event id and its message returned in ErrorMessage.
            _logger.LogError(ex, "Error updating historical event {EventId}", command.EventId);
            return new UpdateHistoricalEventResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
