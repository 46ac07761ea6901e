/*
 * Creates a railroad historical event from a filled-in command and reports the outcome as a result
 * object instead of throwing. The handler first rejects a date that a live event already holds. It
 * then builds the entity through the domain factory, adds it, saves it in one call and logs the
 * new Id. Any exception along the way, including one from the factory or the save, is logged and
 * turned into a failed result that carries the exception message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailroadHistory;

/// <summary>
/// Command to create a new railroad historical event manually.
/// </summary>
public class CreateHistoricalEventCommand : ICommand<CreateHistoricalEventResult>
{
    /// <summary>
    /// MonthDay and EventYear together form the duplicate key the handler checks; Title and the
    /// other fields play no part in it.
    /// </summary>
    public string MonthDay { get; set; } = string.Empty;
    public int EventYear { get; set; }
    public string Title { get; set; } = string.Empty;
    public string ShortDescription { get; set; } = string.Empty;
    public string DetailedDescription { get; set; } = string.Empty;
    public int Priority { get; set; }
    public string? Location { get; set; }
    public string? RailroadName { get; set; }
    public string? Country { get; set; }
    public string? EventType { get; set; }
    public string? Keywords { get; set; }
    public string? SourceUrls { get; set; }
    public string? SourceUrl { get; set; }
    public string? SourceAttribution { get; set; }
    public string? ImageUrl { get; set; }
}

/// <summary>
/// Result of creating a historical event.
/// </summary>
public class CreateHistoricalEventResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Set only on success; a failed result leaves it null and fills ErrorMessage instead.
    /// </summary>
    public Guid? EventId { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for CreateHistoricalEventCommand.
/// </summary>
public class CreateHistoricalEventCommandHandler : ICommandHandler<CreateHistoricalEventCommand, CreateHistoricalEventResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateHistoricalEventCommandHandler> _logger;

    public CreateHistoricalEventCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateHistoricalEventCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<CreateHistoricalEventResult> HandleAsync(
        CreateHistoricalEventCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Check for duplicate
            var exists = await _context.RailroadHistoricalEvents
                .AnyAsync(e => e.MonthDay == command.MonthDay
                    && e.EventYear == command.EventYear
                    && e.DeletedAt == null, cancellationToken);

            // Only rows whose DeletedAt is null count here, so a soft-deleted event with the same
            // MonthDay and EventYear does not block a new one. A live one returns a failure whose
            // message ends in "/1869" when EventYear is 1869.
            if (exists)
            {
                return new CreateHistoricalEventResult
                {
                    Success = false,
                    ErrorMessage = $"An event already exists for {command.MonthDay}/{command.EventYear}"
                };
            }

            var historicalEvent = RailroadHistoricalEvent.Create(
                monthDay: command.MonthDay,
                eventYear: command.EventYear,
                title: command.Title,
                shortDescription: command.ShortDescription,
                detailedDescription: command.DetailedDescription,
                priority: command.Priority,
                eventType: command.EventType,
                railroadName: command.RailroadName,
                location: command.Location,
                country: command.Country,
                keywords: command.Keywords,
                sourceUrls: command.SourceUrls,
                sourceUrl: command.SourceUrl,
                sourceAttribution: command.SourceAttribution,
                imageUrl: command.ImageUrl);

            await _context.RailroadHistoricalEvents.AddAsync(historicalEvent, cancellationToken);
            // Nothing is written until this call; if it throws, the catch below reports failure
            // and no Id is returned.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created railroad historical event {EventId}: {Title} ({MonthDay}/{Year})",
                historicalEvent.Id, historicalEvent.Title, historicalEvent.MonthDay, historicalEvent.EventYear);

            return new CreateHistoricalEventResult
            {
                Success = true,
                EventId = historicalEvent.Id
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error creating historical event for {MonthDay}/{Year}",
                command.MonthDay, command.EventYear);

            // The raw exception message goes back to the caller, unlike the duplicate case, whose
            // message is composed above.
            return new CreateHistoricalEventResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
