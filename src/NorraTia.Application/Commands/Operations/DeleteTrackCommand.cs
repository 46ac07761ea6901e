/*
 * Soft-deletes one operations track and recomputes its parent location's track count and total car
 * capacity. The track is found only if it is live and its location belongs to the given
 * organization. Its DeletedAt is then stamped, and the remaining live tracks of the same location
 * are counted and summed from the database. The location is updated through UpdateCapacity, and
 * both changes are saved together.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to soft-delete an operations track
/// </summary>
public class DeleteTrackCommand : ICommand<DeleteTrackCommandResult>
{
    /// <summary>
    /// ID of the track to delete
    /// </summary>
    public Guid TrackId { get; set; }

    /// <summary>
    /// ID of the organization (for authorization)
    /// </summary>
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Result of deleting a track
/// </summary>
public class DeleteTrackCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for DeleteTrackCommand
/// </summary>
public class DeleteTrackCommandHandler : ICommandHandler<DeleteTrackCommand, DeleteTrackCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<DeleteTrackCommandHandler> _logger;

    public DeleteTrackCommandHandler(
        IApplicationDbContext context,
        ILogger<DeleteTrackCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<DeleteTrackCommandResult> HandleAsync(
        DeleteTrackCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Find and validate track
            var track = await _context.OperationsTracks
                .Include(t => t.Location)
                .FirstOrDefaultAsync(t => t.Id == command.TrackId
                    && t.Location.OrganizationId == command.OrganizationId
                    && t.DeletedAt == null,
                    cancellationToken);

            // Null covers an unknown id, a track already deleted, and a track whose location
            // belongs to another organization, because the lookup checks the organization through
            // the Location navigation.
            if (track == null)
            {
                return new DeleteTrackCommandResult
                {
                    Success = false,
                    ErrorMessage = "Track not found"
                };
            }

            // Soft delete
            track.DeletedAt = DateTime.UtcNow;

            // Update location capacity after deleting track
            var trackCount = await _context.OperationsTracks
                .CountAsync(t => t.LocationId == track.LocationId && t.DeletedAt == null && t.Id != track.Id, cancellationToken);
            // These queries read stored rows, which still show this track as live because
            // DeletedAt was only set in memory, hence the explicit t.Id != track.Id exclusion.
            // Example: live tracks of capacity 10, 12 and 8, deleting the 12 gives trackCount 2
            // and totalCapacity 18.
            var totalCapacity = await _context.OperationsTracks
                .Where(t => t.LocationId == track.LocationId && t.DeletedAt == null && t.Id != track.Id)
                .SumAsync(t => t.CarCapacity, cancellationToken);
            // The Include of Location in the lookup is what loads this navigation; deleting a
            // location's last live track passes a count of 0.
            track.Location.UpdateCapacity(trackCount, totalCapacity);

            // The track's DeletedAt and the location's new capacity are committed by this one
            // call, and neither is stored if an earlier step throws.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Soft-deleted track {TrackId} from location {LocationId}",
                command.TrackId,
                track.LocationId);

            return new DeleteTrackCommandResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            // Cancellation is also caught here, logged as an error and returned as a failure.
            _logger.LogError(ex, "Error deleting track {TrackId}", command.TrackId);
            return new DeleteTrackCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while deleting the track"
            };
        }
    }
}
