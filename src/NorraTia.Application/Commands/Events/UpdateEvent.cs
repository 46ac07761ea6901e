using NorraTia.SharedKernel;
using NorraTia.Application.Common;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Events;

/// <summary>
/// Command to update an existing event
/// </summary>
public class UpdateEventCommand : ICommand<Result<bool>>
{
    /// <summary>
    /// Event ID to update
    /// </summary>
    public Guid Id { get; set; }

    /// <summary>
    /// Organization ID for organization scoping
    /// </summary>
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Event title
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Event description
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Event start date
    /// </summary>
    public DateTime StartDate { get; set; }

    /// <summary>
    /// Event end date (optional)
    /// </summary>
    public DateTime? EndDate { get; set; }

    /// <summary>
    /// Event location
    /// </summary>
    public string Location { get; set; } = string.Empty;

    /// <summary>
    /// Whether the event is public
    /// </summary>
    public bool IsPublic { get; set; }
}

/// <summary>
/// Handler for UpdateEventCommand
/// </summary>
public class UpdateEventCommandHandler : ICommandHandler<UpdateEventCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;

    /// <summary>
    /// Initializes a new instance of UpdateEventCommandHandler
    /// </summary>
    /// <param name="context">Database context</param>
    public UpdateEventCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Handles the UpdateEventCommand
    /// </summary>
    /// <param name="command">Update event command</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure</returns>
    public async Task<Result<bool>> HandleAsync(UpdateEventCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Find event in organization scope
            var eventEntity = await _context.Events
                .FirstOrDefaultAsync(e => e.Id == command.Id && 
                                        e.OrganizationId == command.OrganizationId && 
                                        e.DeletedAt == null, 
                                   cancellationToken);

            // A soft-deleted event, or one in another organization, reports the same "Event not
            // found" failure, so callers cannot tell whether an event is missing or out of scope.
            if (eventEntity == null)
            {
                return Result<bool>.Failure("Event not found");
            }

            // Validate end date if provided
            if (command.EndDate.HasValue && command.EndDate.Value < command.StartDate)
            {
                // This check runs after the lookup, so a missing event is reported before a bad
                // date range. An end date equal to the start date passes.
                return Result<bool>.Failure("End date cannot be before start date");
            }

            // Update event details
            eventEntity.UpdateDetails(
                command.Title,
                command.Description,
                command.StartDate,
                command.EndDate,
                command.Location);

            // Update public status
            eventEntity.SetPublic(command.IsPublic);

            // All field changes are saved in one call, so title, dates, location and visibility
            // are stored together or not at all.
            await _context.SaveChangesAsync(cancellationToken);

            return Result<bool>.Success(true);
        }
        catch (ArgumentException ex)
        {
            // ArgumentException messages, such as those thrown by UpdateDetails or SetPublic, are
            // passed through unchanged. Any other exception gets a "Failed to update event"
            // prefix.
            return Result<bool>.Failure(ex.Message);
        }
        catch (Exception ex)
        {
            return Result<bool>.Failure($"Failed to update event: {ex.Message}");
        }
    }
}
