/*
 * Creates a railroad subdivision under a division from string input and saves it. Signal system
 * and timetable direction are parsed from text, and either one failing returns an error before
 * anything is built. Unlike the other create handlers, this one always applies the full set of
 * details after Create, passing every optional field even when it is null. Any exception is logged
 * and returned as a generic failure.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class CreateSubdivisionCommand : ICommand<CreateSubdivisionCommandResult>
{
    public Guid OrganizationId { get; set; }
    public Guid DivisionId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Abbreviation { get; set; }
    /// <summary>
    /// When unset, the subdivision gets the EastWest direction.
    /// </summary>
    public string TimetableDirection { get; set; } = nameof(Domain.Enums.Operations.TimetableDirection.EastWest);
    /// <summary>
    /// When unset, the subdivision gets DarkTerritory as its signal system.
    /// </summary>
    public string SignalSystem { get; set; } = nameof(Domain.Enums.Operations.SignalSystemType.DarkTerritory);
    public decimal? StartMilepost { get; set; }
    public decimal? EndMilepost { get; set; }
    public int? MaxSpeedFreight { get; set; }
    public int? MaxSpeedPassenger { get; set; }
    /// <summary>
    /// Defaults to 10 and is always passed to UpdateDetails, so every new subdivision gets a yard
    /// speed even if the caller gives none.
    /// </summary>
    public int MaxSpeedYard { get; set; } = 10;
    public string? DispatcherCallSign { get; set; }
    public string? RadioChannel { get; set; }
    public string? TrackType { get; set; }
    public string? TrackClass { get; set; }
    public int SortOrder { get; set; }
    public string? Notes { get; set; }
}

public class CreateSubdivisionCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid SubdivisionId { get; set; }
}

public class CreateSubdivisionCommandHandler : ICommandHandler<CreateSubdivisionCommand, CreateSubdivisionCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateSubdivisionCommandHandler> _logger;

    public CreateSubdivisionCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateSubdivisionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<CreateSubdivisionCommandResult> HandleAsync(
        CreateSubdivisionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Signal system is parsed before direction, so if both are invalid only the signal
            // system error is reported. Both parses ignore case.
            if (!Enum.TryParse<SignalSystemType>(command.SignalSystem, ignoreCase: true, out var signalSystemType))
            {
                return new CreateSubdivisionCommandResult
                {
                    Success = false,
                    ErrorMessage = $"Invalid signal system: {command.SignalSystem}"
                };
            }

            if (!Enum.TryParse<TimetableDirection>(command.TimetableDirection, ignoreCase: true, out var timetableDirection))
            {
                return new CreateSubdivisionCommandResult
                {
                    Success = false,
                    ErrorMessage = $"Invalid timetable direction: {command.TimetableDirection}"
                };
            }

            // Create receives the parsed enums and the abbreviation. UpdateDetails below passes
            // them again alongside the rest.
            var subdivision = RailroadSubdivision.Create(
                command.OrganizationId,
                command.DivisionId,
                command.Name,
                signalSystemType,
                timetableDirection,
                command.Abbreviation);

            // Runs every time, with no check for optional values, so nulls such as a missing
            // milepost or speed are passed through as they are.
            subdivision.UpdateDetails(
                command.Name,
                command.Abbreviation,
                command.StartMilepost,
                command.EndMilepost,
                timetableDirection,
                signalSystemType,
                command.MaxSpeedFreight,
                command.MaxSpeedPassenger,
                command.MaxSpeedYard,
                command.DispatcherCallSign,
                command.RadioChannel,
                command.TrackType,
                command.TrackClass,
                command.SortOrder,
                command.Notes);

            // The subdivision is saved only after both calls, so one save writes all its fields.
            await _context.RailroadSubdivisions.AddAsync(subdivision, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created railroad subdivision '{Name}' in division {DivisionId}",
                subdivision.Name,
                subdivision.DivisionId);

            return new CreateSubdivisionCommandResult
            {
                Success = true,
                SubdivisionId = subdivision.Id
            };
        }
        catch (Exception ex)
        {
            // Logs the requested name with the exception. The caller gets no SubdivisionId.
            _logger.LogError(ex,
                "Error creating railroad subdivision '{Name}'",
                command.Name);

            return new CreateSubdivisionCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the subdivision"
            };
        }
    }
}
