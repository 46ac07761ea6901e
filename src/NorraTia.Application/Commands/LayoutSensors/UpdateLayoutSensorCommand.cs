/*
 * Updates a layout sensor of the current organization in place. It loads the sensor by Id, tenant
 * and a null DeletedAt and passes the command's names, type, address settings and block Id to the
 * entity. It sets a position only when both coordinates are given, then saves once. A missing
 * tenant, no matching sensor or any exception gives a failed result with a message; success
 * returns the sensor's Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutSensors;

public class UpdateLayoutSensorCommand : ICommand<UpdateLayoutSensorResult>
{
    public Guid Id { get; set; }
    /// <summary>
    /// Not read by the handler; the tenant comes from ITenantService.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Comment { get; set; }
    /// <summary>
    /// Defaults to "Occupancy", so an update that omits it passes "Occupancy" to Update.
    /// </summary>
    public string SensorType { get; set; } = "Occupancy";
    public string? SensorAddress { get; set; }
    public bool InvertedLogic { get; set; }
    public int? DebounceMs { get; set; }
    public Guid? AssociatedBlockId { get; set; }
    public decimal? X { get; set; }
    public decimal? Y { get; set; }
}

public class UpdateLayoutSensorResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateLayoutSensorCommandHandler : ICommandHandler<UpdateLayoutSensorCommand, UpdateLayoutSensorResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly Microsoft.Extensions.Logging.ILogger<UpdateLayoutSensorCommandHandler> _logger;

    public UpdateLayoutSensorCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        Microsoft.Extensions.Logging.ILogger<UpdateLayoutSensorCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateLayoutSensorResult> HandleAsync(UpdateLayoutSensorCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdateLayoutSensorResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Sensors of another organization and rows with DeletedAt set are treated the same as
            // an unknown Id.
            var sensor = await _context.LayoutSensors
                .FirstOrDefaultAsync(s =>
                    s.Id == command.Id &&
                    s.OrganizationId == tenantId.Value &&
                    s.DeletedAt == null, cancellationToken);

            if (sensor == null)
            {
                return new UpdateLayoutSensorResult
                {
                    Success = false,
                    ErrorMessage = "Sensor not found"
                };
            }

            _logger.LogInformation(
                "Updating layout sensor {SensorId} '{SystemName}'",
                command.Id, command.SystemName);

            sensor.Update(command.SystemName, command.UserName, command.SensorType);
            sensor.UpdateNames(command.UserName, command.Comment);
            sensor.ConfigureAddress(command.SensorAddress, command.InvertedLogic, command.DebounceMs);
            // Unlike the create handler, this always calls AssociateWithBlock and passes null when
            // no block Id is given; what null does is decided by the entity.
            sensor.AssociateWithBlock(command.AssociatedBlockId);

            // A position is applied only when X and Y are both present. Otherwise SetPosition is
            // skipped, and this handler leaves the stored position as it was.
            if (command.X.HasValue && command.Y.HasValue)
            {
                sensor.SetPosition(command.X.Value, command.Y.Value);
            }

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully updated layout sensor {SensorId}",
                sensor.Id);

            return new UpdateLayoutSensorResult
            {
                Success = true,
                Id = sensor.Id
            };
        }
        catch (Exception ex)
        {
            // Exceptions from the query, the entity methods or the save, cancellation included,
            // are all turned into a failed result here.
            _logger.LogError(ex,
                "Error updating layout sensor {SensorId}",
                command.Id);

            return new UpdateLayoutSensorResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
