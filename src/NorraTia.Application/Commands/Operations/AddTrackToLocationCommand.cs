/*
 * Adds a track to an operations location of the calling organization and refreshes the location's
 * stored track count and total car capacity. The handler checks that the location exists, is not
 * soft-deleted and matches the organization. It then builds the track through
 * OperationsTrack.Create and applies the length and the mainline and passing flags in follow-up
 * calls. Finally it recomputes the location totals and saves. Failures come back as a result with
 * Success false and a message instead of an exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to add a track to an operations location of the caller's organization.
/// </summary>
public class AddTrackToLocationCommand : ICommand<AddTrackToLocationCommandResult>
{
    public Guid LocationId { get; set; }
    /// <summary>
    /// Used only to scope the location lookup, so a location of another organization reads as not
    /// found.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string TrackType { get; set; } = string.Empty;
    /// <summary>
    /// Stored on the track and also added by the handler to the location's total car capacity.
    /// </summary>
    public int CarCapacity { get; set; }
    public decimal? LengthFeet { get; set; }
    public int SortOrder { get; set; }
    public bool IsMainline { get; set; }
    public bool IsPassingTrack { get; set; }
}

public class AddTrackToLocationCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Id of the created track. On any failure it stays Guid.Empty.
    /// </summary>
    public Guid TrackId { get; set; }
}

/// <summary>
/// Handler for adding a track to a location.
/// </summary>
public class AddTrackToLocationCommandHandler : ICommandHandler<AddTrackToLocationCommand, AddTrackToLocationCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<AddTrackToLocationCommandHandler> _logger;

    public AddTrackToLocationCommandHandler(
        IApplicationDbContext context,
        ILogger<AddTrackToLocationCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<AddTrackToLocationCommandResult> HandleAsync(
        AddTrackToLocationCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Verify location exists and belongs to organization
            var location = await _context.OperationsLocations
                .FirstOrDefaultAsync(l => l.Id == command.LocationId &&
                                          l.OrganizationId == command.OrganizationId &&
                                          l.DeletedAt == null, cancellationToken);

            if (location is null)
            {
                return new AddTrackToLocationCommandResult
                {
                    Success = false,
                    ErrorMessage = "Location not found"
                };
            }

            // Create the track
            var track = OperationsTrack.Create(
                command.LocationId,
                command.Name,
                command.TrackType,
                command.CarCapacity,
                command.SortOrder
            );

            // Set length if provided
            if (command.LengthFeet.HasValue)
            {
                // Create takes no length. A supplied LengthFeet is therefore applied by rewriting
                // the details with the same name, type, capacity and sort order plus the length.
                track.UpdateDetails(command.Name, command.TrackType, command.CarCapacity, command.LengthFeet, command.SortOrder);
            }

            // Set flags
            track.UpdateTrackFlags(command.IsMainline, command.IsPassingTrack);

            await _context.OperationsTracks.AddAsync(track, cancellationToken);

            // Update location capacity counts
            var trackCount = await _context.OperationsTracks
                .CountAsync(t => t.LocationId == command.LocationId && t.DeletedAt == null, cancellationToken) + 1;
            // Both the count and the sum query the database, where the track staged by AddAsync is
            // not saved yet, so its share is added by hand. Example: 3 existing tracks with
            // capacities 5, 8 and 10 plus a new track of 6 give the location 4 tracks and 29 cars.
            var carCapacity = await _context.OperationsTracks
                .Where(t => t.LocationId == command.LocationId && t.DeletedAt == null)
                .SumAsync(t => t.CarCapacity, cancellationToken) + command.CarCapacity;

            location.UpdateCapacity(trackCount, carCapacity);

            // One save writes the new track together with the location's updated totals.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Added track '{TrackName}' to location {LocationId}", track.Name, command.LocationId);

            return new AddTrackToLocationCommandResult
            {
                Success = true,
                TrackId = track.Id
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error adding track to location {LocationId}", command.LocationId);
            // The exception is logged with the location id, and the caller only sees a fixed
            // message.
            return new AddTrackToLocationCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while adding the track"
            };
        }
    }
}
