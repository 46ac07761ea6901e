using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to update an existing operations track. Updates name, track type, capacity, length,
/// sort order, track flags and car type restrictions.
/// Organization membership is enforced.
/// </summary>
public class UpdateTrackCommand : ICommand<UpdateTrackCommandResult>
{
    public Guid TrackId { get; set; }
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TrackType { get; set; } = string.Empty;
    public int CarCapacity { get; set; }
    public decimal? LengthFeet { get; set; }
    public int SortOrder { get; set; }
    public bool IsMainline { get; set; }
    public bool IsPassingTrack { get; set; }
    
    /// <summary>
    /// JSON-serialized array of car types this track accepts (e.g., ["Tank", "Hopper"]).
    /// When set, assignments to this track must be for one of these car types.
    /// </summary>
    public string? AcceptedCarTypes { get; set; }
    
    /// <summary>
    /// JSON-serialized array of car types this track explicitly rejects (e.g., ["Passenger"]).
    /// When set, assignments of these car types to this track are blocked.
    /// </summary>
    public string? RestrictedCarTypes { get; set; }
}

public class UpdateTrackCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handles an edit to one active track and recalculates its location's spot count and car capacity.
/// </summary>
public class UpdateTrackCommandHandler : ICommandHandler<UpdateTrackCommand, UpdateTrackCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateTrackCommandHandler> _logger;

    public UpdateTrackCommandHandler(
        IApplicationDbContext context,
        ILogger<UpdateTrackCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<UpdateTrackCommandResult> HandleAsync(UpdateTrackCommand command, CancellationToken cancellationToken = default)
    {
        // Any failure, including a failed save, is logged and turned into a failed result instead
        // of being thrown to the caller.
        try
        {
            // Load track with its location, scoped to the organization
            var track = await _context.OperationsTracks
                .Include(t => t.Location)
                .FirstOrDefaultAsync(t => t.Id == command.TrackId &&
                                          t.Location.OrganizationId == command.OrganizationId &&
                                          t.DeletedAt == null,
                                     cancellationToken);

            // A track in another organization or a soft-deleted track reads as not found, so other
            // tenants' tracks are never revealed.
            if (track is null)
            {
                return new UpdateTrackCommandResult { Success = false, ErrorMessage = "Track not found" };
            }

            // Update track details
            track.UpdateDetails(command.Name, command.TrackType, command.CarCapacity, command.LengthFeet, command.SortOrder);

            // Update track flags and car type restrictions
            track.UpdateTrackFlags(command.IsMainline, command.IsPassingTrack);
            // The restriction strings are passed through as given; null is forwarded unchanged.
            track.UpdateCarTypeRestrictions(command.AcceptedCarTypes, command.RestrictedCarTypes);

            // Recalculate parent location capacity: sum over all active tracks,
            // substituting the incoming capacity for this track.
            var otherTracksCapacity = await _context.OperationsTracks
                .Where(t => t.LocationId == track.LocationId && t.DeletedAt == null && t.Id != track.Id)
                .SumAsync(t => t.CarCapacity, cancellationToken);

            // The sum is taken from the database, which still holds this track's old capacity, so
            // this track is left out of the query and the incoming value is added here. For
            // example, other tracks of 10 and 6 plus a new value of 8 give 24.
            var totalCapacity = otherTracksCapacity + command.CarCapacity;
            // Counts every active track at the location, including this one, so the spot count is
            // the track total, not the sum of car capacities.
            var totalSpots = await _context.OperationsTracks
                .CountAsync(t => t.LocationId == track.LocationId && t.DeletedAt == null, cancellationToken);

            // Capacity is written in the same save as the track edits, so both persist together or
            // neither does.
            track.Location.UpdateCapacity(totalSpots, totalCapacity);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Updated track {TrackId} on location {LocationId}",
                command.TrackId, track.LocationId);

            return new UpdateTrackCommandResult { Success = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating track {TrackId}", command.TrackId);
            return new UpdateTrackCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while updating the track"
            };
        }
    }
}
