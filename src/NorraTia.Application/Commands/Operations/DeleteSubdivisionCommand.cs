/*
 * Soft-deletes a railroad subdivision and its live districts, and detaches the live operations
 * locations that point at it instead of deleting them. The handler loads the subdivision with only
 * its undeleted districts and stamps those districts. It then calls SetSubdivision(null) on each
 * referencing location, stamps the subdivision, and commits all of it in one SaveChangesAsync
 * call. Not-found and exception cases come back as failure results.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to soft-delete a railroad subdivision and its districts
/// </summary>
public class DeleteSubdivisionCommand : ICommand<DeleteSubdivisionCommandResult>
{
    /// <summary>
    /// ID of the subdivision to delete
    /// </summary>
    public Guid SubdivisionId { get; set; }

    /// <summary>
    /// ID of the organization
    /// </summary>
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Result of deleting a subdivision
/// </summary>
public class DeleteSubdivisionCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for DeleteSubdivisionCommand
/// </summary>
public class DeleteSubdivisionCommandHandler : ICommandHandler<DeleteSubdivisionCommand, DeleteSubdivisionCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<DeleteSubdivisionCommandHandler> _logger;

    public DeleteSubdivisionCommandHandler(
        IApplicationDbContext context,
        ILogger<DeleteSubdivisionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<DeleteSubdivisionCommandResult> HandleAsync(
        DeleteSubdivisionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The filtered Include loads only districts with no DeletedAt, so districts deleted
            // earlier keep their original timestamp and the count logged later covers just the
            // ones deleted now.
            var subdivision = await _context.RailroadSubdivisions
                .Include(s => s.Districts.Where(d => d.DeletedAt == null))
                .FirstOrDefaultAsync(s => s.Id == command.SubdivisionId
                    && s.OrganizationId == command.OrganizationId
                    && s.DeletedAt == null,
                    cancellationToken);

            // An absent subdivision, one already soft-deleted, and one belonging to another
            // organization all produce this same result.
            if (subdivision == null)
            {
                return new DeleteSubdivisionCommandResult
                {
                    Success = false,
                    ErrorMessage = "Subdivision not found"
                };
            }

            var now = DateTime.UtcNow;

            // Soft-delete all districts first
            foreach (var district in subdivision.Districts)
            {
                district.DeletedAt = now;
            }

            // Null out SubdivisionId on locations referencing this subdivision
            // (don't cascade delete locations when a subdivision is deleted)
            var locationsReferencingSubdivision = await _context.OperationsLocations
                .Where(l => l.SubdivisionId == subdivision.Id && l.DeletedAt == null)
                .ToListAsync(cancellationToken);

            // Only locations not yet deleted are loaded and changed here, and none of them is
            // soft-deleted, so they outlive the subdivision.
            foreach (var location in locationsReferencingSubdivision)
            {
                location.SetSubdivision(null);
            }

            // Soft-delete the subdivision
            subdivision.DeletedAt = now;

            // Nothing is written before this call, so an exception in any earlier step leaves
            // districts, locations and the subdivision unchanged in the store.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Soft-deleted subdivision {SubdivisionId} with {DistrictCount} districts",
                command.SubdivisionId, subdivision.Districts.Count);

            return new DeleteSubdivisionCommandResult { Success = true };
        }
        catch (Exception ex)
        {
            // Exceptions, cancellation included, are logged with the subdivision id, and the
            // caller gets only this generic message, not the exception text.
            _logger.LogError(ex, "Error deleting subdivision {SubdivisionId}", command.SubdivisionId);
            return new DeleteSubdivisionCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while deleting the subdivision"
            };
        }
    }
}
