/*
 * Soft-deletes one operations location and the tracks loaded under it, scoped to one organization.
 * The handler looks up a live location by id and organization, stamps the same UTC time on the
 * location and on each of its tracks, and commits them with a single save. A missing, already
 * deleted or other-organization location gives a failure result. Any thrown exception is logged
 * and returned as a generic failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to soft-delete an operations location and its tracks
/// </summary>
public class DeleteLocationCommand : ICommand<DeleteLocationCommandResult>
{
    /// <summary>
    /// ID of the location to delete
    /// </summary>
    public Guid LocationId { get; set; }

    /// <summary>
    /// ID of the organization
    /// </summary>
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Result of deleting a location
/// </summary>
public class DeleteLocationCommandResult
{
    /// <summary>
    /// False both when the location is not found and when an exception is caught; ErrorMessage is
    /// set only in those two cases.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for DeleteLocationCommand
/// </summary>
public class DeleteLocationCommandHandler : ICommandHandler<DeleteLocationCommand, DeleteLocationCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<DeleteLocationCommandHandler> _logger;

    public DeleteLocationCommandHandler(
        IApplicationDbContext context,
        ILogger<DeleteLocationCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<DeleteLocationCommandResult> HandleAsync(
        DeleteLocationCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Matching on OrganizationId as well as Id means a location of another organization is
            // reported as not found; the Include loads Tracks so the loop below can stamp them in
            // the same save.
            var location = await _context.OperationsLocations
                .Include(l => l.Tracks)
                .FirstOrDefaultAsync(l => l.Id == command.LocationId
                    && l.OrganizationId == command.OrganizationId
                    && l.DeletedAt == null,
                    cancellationToken);

            if (location == null)
            {
                return new DeleteLocationCommandResult
                {
                    Success = false,
                    ErrorMessage = "Location not found"
                };
            }

            // One timestamp is shared so the location and its tracks carry identical DeletedAt
            // values.
            var now = DateTime.UtcNow;

            // Soft-delete the location
            location.DeletedAt = now;

            // Soft-delete all its tracks
            foreach (var track in location.Tracks)
            {
                track.DeletedAt = now;
            }

            // Nothing is written before this call, so an exception earlier leaves the location and
            // its tracks unchanged in the store.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Soft-deleted operations location {LocationId} with {TrackCount} tracks",
                command.LocationId, location.Tracks.Count);

            return new DeleteLocationCommandResult { Success = true };
        }
        catch (Exception ex)
        {
            // Cancellation also lands here, since OperationCanceledException derives from
            // Exception, and is returned as this generic failure.
            _logger.LogError(ex, "Error deleting operations location {LocationId}", command.LocationId);
            return new DeleteLocationCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while deleting the location"
            };
        }
    }
}
