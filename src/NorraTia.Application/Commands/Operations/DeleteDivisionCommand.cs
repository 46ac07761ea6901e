/*
 * Soft-deletes a railroad division together with its live subdivisions and their districts, and
 * detaches any live location that pointed at one of those subdivisions. Division, subdivisions and
 * districts all get the same DeletedAt time. Every change is written in a single save at the end.
 * A missing or already-deleted division returns "Division not found".
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class DeleteDivisionCommand : ICommand<DeleteDivisionCommandResult>
{
    public Guid DivisionId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class DeleteDivisionCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class DeleteDivisionCommandHandler : ICommandHandler<DeleteDivisionCommand, DeleteDivisionCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<DeleteDivisionCommandHandler> _logger;

    public DeleteDivisionCommandHandler(IApplicationDbContext context, ILogger<DeleteDivisionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<DeleteDivisionCommandResult> HandleAsync(DeleteDivisionCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Filtered includes load only subdivisions and districts that are not yet deleted.
            // Children deleted earlier are not loaded, so they keep their original DeletedAt.
            var division = await _context.RailroadDivisions
                .Include(d => d.Subdivisions.Where(s => s.DeletedAt == null))
                    .ThenInclude(s => s.Districts.Where(d => d.DeletedAt == null))
                .FirstOrDefaultAsync(d => d.Id == command.DivisionId &&
                                          d.OrganizationId == command.OrganizationId &&
                                          d.DeletedAt == null, cancellationToken);

            if (division == null)
            {
                return new DeleteDivisionCommandResult { Success = false, ErrorMessage = "Division not found" };
            }

            // A single timestamp is shared by every row this command deletes, so all rows of the
            // cascade carry the same DeletedAt.
            var now = DateTime.UtcNow;
            foreach (var subdivision in division.Subdivisions)
            {
                foreach (var district in subdivision.Districts)
                {
                    district.DeletedAt = now;
                }
                subdivision.DeletedAt = now;

                // Unlink locations
                var locations = await _context.OperationsLocations
                    .Where(l => l.SubdivisionId == subdivision.Id && l.DeletedAt == null)
                    .ToListAsync(cancellationToken);

                // The locations themselves are not deleted; they only lose their subdivision link.
                // The query runs once per subdivision.
                foreach (var location in locations)
                {
                    location.SetSubdivision(null);
                }
            }

            division.DeletedAt = now;
            // Nothing reaches the database before this one save, so an exception earlier in the
            // loop leaves every row unchanged.
            await _context.SaveChangesAsync(cancellationToken);

            // The count covers only the live subdivisions that were loaded and deleted here.
            _logger.LogInformation("Soft-deleted division {DivisionId} with {SubCount} subdivisions",
                command.DivisionId, division.Subdivisions.Count);

            return new DeleteDivisionCommandResult { Success = true };
        }
        catch (Exception ex)
        {
            // Any exception, from the queries or the save, ends here and is returned as a generic
            // failure.
            _logger.LogError(ex, "Error deleting division {DivisionId}", command.DivisionId);
            return new DeleteDivisionCommandResult { Success = false, ErrorMessage = "An error occurred while deleting the division" };
        }
    }
}
