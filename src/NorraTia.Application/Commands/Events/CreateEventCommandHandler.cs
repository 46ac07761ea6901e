/*
 * Creates an event for an organization and returns its id wrapped in a Result. It first confirms
 * the organization exists and is not soft-deleted, then checks the date order. It builds the
 * entity with Event.Create, applies optional details through UpdateDetails, sets visibility and
 * saves once. Failures, including exceptions, come back as a failed Result rather than being
 * thrown.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Commands.Events;

public class CreateEventCommandHandler : ICommandHandler<CreateEventCommand, Result<Guid>>
{
    private readonly IApplicationDbContext _context;
    
    public CreateEventCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }
    
    public async Task<Result<Guid>> HandleAsync(CreateEventCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Validate organization exists
            var orgExists = await _context.Organizations
                .AnyAsync(o => o.Id == command.OrganizationId && o.DeletedAt == null, cancellationToken);
            
            if (!orgExists)
            {
                return Result<Guid>.Failure("Organization not found");
            }
            
            // Validate dates
            if (command.EndDate.HasValue && command.EndDate.Value < command.StartDate)
            {
                // Only a strictly earlier end fails: an end equal to the start passes, and a null
                // EndDate skips the check.
                return Result<Guid>.Failure("End date cannot be before start date");
            }
            
            // Create the event
            var evt = Event.Create(command.OrganizationId, command.Title, command.StartDate);
            
            // Set optional fields via UpdateDetails
            if (!string.IsNullOrWhiteSpace(command.Description) || command.EndDate.HasValue || !string.IsNullOrWhiteSpace(command.Location))
            {
                // Title and StartDate are passed again because UpdateDetails takes the full set.
                // The call is skipped only when Description and Location are null or whitespace
                // and EndDate is null.
                evt.UpdateDetails(
                    command.Title,
                    command.Description,
                    command.StartDate,
                    command.EndDate,
                    command.Location
                );
            }
            
            evt.SetPublic(command.IsPublic);
            
            await _context.Events.AddAsync(evt, cancellationToken);
            // Nothing is written before this save, so every earlier return leaves the database
            // unchanged.
            await _context.SaveChangesAsync(cancellationToken);
            
            return Result<Guid>.Success(evt.Id);
        }
        catch (ArgumentException ex)
        {
            // ArgumentException messages are returned without the prefix that the general catch
            // below adds.
            return Result<Guid>.Failure(ex.Message);
        }
        catch (Exception ex)
        {
            return Result<Guid>.Failure($"Failed to create event: {ex.Message}");
        }
    }
}
