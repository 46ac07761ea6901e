/*
 * Updates an operations location's details, interchange setting and facilities in one save. The
 * handler finds the location by id and organization, excluding soft-deleted rows, and parses
 * LocationType case-insensitively into OperationsLocationType. It then calls UpdateDetails,
 * SetInterchange and UpdateFacilities on the entity before a single SaveChangesAsync. A missing
 * location or an unparsable type returns an error result with no changes made; exceptions are
 * logged and returned as a generic failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class UpdateLocationCommand : ICommand<UpdateLocationCommandResult>
{
    public Guid LocationId { get; set; }
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to an empty string, which does not parse, so a caller must always supply a location
    /// type.
    /// </summary>
    public string LocationType { get; set; } = string.Empty;
    /// <summary>
    /// Division is free text while SubdivisionId is an id; the handler passes both without checking
    /// them against stored records.
    /// </summary>
    public string? Division { get; set; }
    public Guid? SubdivisionId { get; set; }
    public decimal? MilePost { get; set; }
    public string? OperatingHours { get; set; }
    public string? Notes { get; set; }
    public bool IsInterchange { get; set; }
    public string? InterchangeRailroad { get; set; }
    /// <summary>
    /// The facility flags default to false, so omitting them clears any facility the location had.
    /// </summary>
    public bool HasCarShop { get; set; }
    public bool HasEngineService { get; set; }
    public bool HasCrewChange { get; set; }
}

public class UpdateLocationCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateLocationCommandHandler : ICommandHandler<UpdateLocationCommand, UpdateLocationCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateLocationCommandHandler> _logger;

    public UpdateLocationCommandHandler(
        IApplicationDbContext context,
        ILogger<UpdateLocationCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<UpdateLocationCommandResult> HandleAsync(
        UpdateLocationCommand command, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var location = await _context.OperationsLocations
                .FirstOrDefaultAsync(l => l.Id == command.LocationId 
                    && l.OrganizationId == command.OrganizationId
                    && l.DeletedAt == null, cancellationToken);

            if (location == null)
            {
                return new UpdateLocationCommandResult
                {
                    Success = false,
                    ErrorMessage = "Location not found"
                };
            }

            // This check runs before any entity method, so a bad type leaves the location
            // untouched.
            if (!Enum.TryParse<OperationsLocationType>(command.LocationType, true, out var locationType))
            {
                return new UpdateLocationCommandResult
                {
                    Success = false,
                    ErrorMessage = $"Invalid location type: {command.LocationType}"
                };
            }

            location.UpdateDetails(
                command.Name,
                locationType,
                command.Division,
                command.SubdivisionId,
                command.MilePost,
                command.OperatingHours,
                command.Notes);

            // All three entity calls run before the save, so their changes go to the database
            // together in that one call.
            location.SetInterchange(command.IsInterchange, command.InterchangeRailroad);
            location.UpdateFacilities(
                command.HasCarShop, 
                command.HasEngineService, 
                command.HasCrewChange);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated operations location {LocationId}",
                command.LocationId);

            return new UpdateLocationCommandResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating operations location {LocationId}", command.LocationId);
            return new UpdateLocationCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while updating the location"
            };
        }
    }
}
