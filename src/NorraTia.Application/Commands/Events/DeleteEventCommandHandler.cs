/*
 * Soft-deletes an event by stamping DeletedAt with the current UTC time. It matches on both the
 * event id and the organization id, so an event outside the given organization is never touched.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Events;

public class DeleteEventCommandHandler : ICommandHandler<DeleteEventCommand, Result<bool>>
{
    private readonly IApplicationDbContext _context;
    
    public DeleteEventCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }
    
    public async Task<Result<bool>> HandleAsync(DeleteEventCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Get the event
            var evt = await _context.Events
                .FirstOrDefaultAsync(e => e.Id == command.Id && e.OrganizationId == command.OrganizationId && e.DeletedAt == null, cancellationToken);
            
            // An unknown id, another organization's event or one already deleted all give this
            // same failure, so a repeated delete fails.
            if (evt == null)
            {
                return Result<bool>.Failure("Event not found");
            }
            
            // Soft delete
            evt.DeletedAt = DateTime.UtcNow;
            
            // The row is kept; only the DeletedAt change is saved.
            await _context.SaveChangesAsync(cancellationToken);
            
            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            return Result<bool>.Failure($"Failed to delete event: {ex.Message}");
        }
    }
}
