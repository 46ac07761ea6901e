/*
 * Updates a railroad subdivision's full set of details, first converting its signal system and
 * timetable direction text into enums. The handler finds the non-deleted subdivision for the
 * organization, then parses SignalSystem and then TimetableDirection case-insensitively. It stops
 * with a specific error on the first one that fails. Only when both parse does it call
 * UpdateDetails with every field and save once; exceptions are logged and reported as a generic
 * failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class UpdateSubdivisionCommand : ICommand<UpdateSubdivisionCommandResult>
{
    public Guid SubdivisionId { get; set; }
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Abbreviation { get; set; }
    public decimal? StartMilepost { get; set; }
    public decimal? EndMilepost { get; set; }
    /// <summary>
    /// The defaults "EastWest" here and "DarkTerritory" below go through Enum.TryParse like any
    /// text a caller supplies.
    /// </summary>
    public string TimetableDirection { get; set; } = "EastWest";
    public string SignalSystem { get; set; } = "DarkTerritory";
    public int? MaxSpeedFreight { get; set; }
    public int? MaxSpeedPassenger { get; set; }
    /// <summary>
    /// Not nullable and defaults to 10, unlike the freight and passenger limits, which may be null.
    /// </summary>
    public int MaxSpeedYard { get; set; } = 10;
    public string? DispatcherCallSign { get; set; }
    public string? RadioChannel { get; set; }
    public string? TrackType { get; set; }
    public string? TrackClass { get; set; }
    /// <summary>
    /// Defaults to 0 when omitted.
    /// </summary>
    public int SortOrder { get; set; }
    public string? Notes { get; set; }
}

public class UpdateSubdivisionCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateSubdivisionCommandHandler : ICommandHandler<UpdateSubdivisionCommand, UpdateSubdivisionCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateSubdivisionCommandHandler> _logger;

    public UpdateSubdivisionCommandHandler(
        IApplicationDbContext context,
        ILogger<UpdateSubdivisionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<UpdateSubdivisionCommandResult> HandleAsync(
        UpdateSubdivisionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var subdivision = await _context.RailroadSubdivisions
                .FirstOrDefaultAsync(s => s.Id == command.SubdivisionId
                    && s.OrganizationId == command.OrganizationId
                    && s.DeletedAt == null, cancellationToken);

            if (subdivision == null)
            {
                return new UpdateSubdivisionCommandResult
                {
                    Success = false,
                    ErrorMessage = "Subdivision not found"
                };
            }

            // Signal system is checked before direction, so when both are invalid only the signal
            // system error is returned.
            if (!Enum.TryParse<SignalSystemType>(command.SignalSystem, true, out var signalSystem))
            {
                return new UpdateSubdivisionCommandResult
                {
                    Success = false,
                    ErrorMessage = $"Invalid signal system: {command.SignalSystem}"
                };
            }

            // Numeric strings also parse here, so a value such as "5" is accepted even if no
            // direction has that number.
            if (!Enum.TryParse<TimetableDirection>(command.TimetableDirection, true, out var direction))
            {
                return new UpdateSubdivisionCommandResult
                {
                    Success = false,
                    ErrorMessage = $"Invalid timetable direction: {command.TimetableDirection}"
                };
            }

            // The arguments are positional and several share a type, so two swapped decimal or int
            // arguments would still compile; the order must match UpdateDetails. No speed,
            // milepost or track value is validated in this handler.
            subdivision.UpdateDetails(
                command.Name,
                command.Abbreviation,
                command.StartMilepost,
                command.EndMilepost,
                direction,
                signalSystem,
                command.MaxSpeedFreight,
                command.MaxSpeedPassenger,
                command.MaxSpeedYard,
                command.DispatcherCallSign,
                command.RadioChannel,
                command.TrackType,
                command.TrackClass,
                command.SortOrder,
                command.Notes);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated railroad subdivision {SubdivisionId}",
                command.SubdivisionId);

            return new UpdateSubdivisionCommandResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating railroad subdivision {SubdivisionId}", command.SubdivisionId);
            return new UpdateSubdivisionCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while updating the subdivision"
            };
        }
    }
}
