/*
 * Deletes a layout sensor of the current organization by calling the entity's Delete method and
 * saving the change. The lookup matches Id, tenant and a null DeletedAt. An unknown Id, a sensor
 * of another organization, or one with DeletedAt already set all yield "Sensor not found". Every
 * failure, exceptions included, returns a result with Success false and a message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutSensors;

public class DeleteLayoutSensorCommand : ICommand<DeleteLayoutSensorResult>
{
    public Guid Id { get; set; }
    /// <summary>
    /// The handler ignores this value and uses the tenant service's organization.
    /// </summary>
    public Guid OrganizationId { get; set; }
}

public class DeleteLayoutSensorResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class DeleteLayoutSensorCommandHandler : ICommandHandler<DeleteLayoutSensorCommand, DeleteLayoutSensorResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly Microsoft.Extensions.Logging.ILogger<DeleteLayoutSensorCommandHandler> _logger;

    public DeleteLayoutSensorCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        Microsoft.Extensions.Logging.ILogger<DeleteLayoutSensorCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<DeleteLayoutSensorResult> HandleAsync(DeleteLayoutSensorCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new DeleteLayoutSensorResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // The OrganizationId condition confines the delete to the caller's organization. The
            // entity is loaded so that its own Delete method can apply the change.
            var sensor = await _context.LayoutSensors
                .FirstOrDefaultAsync(s =>
                    s.Id == command.Id &&
                    s.OrganizationId == tenantId.Value &&
                    s.DeletedAt == null, cancellationToken);

            if (sensor == null)
            {
                return new DeleteLayoutSensorResult
                {
                    Success = false,
                    ErrorMessage = "Sensor not found"
                };
            }

            // Logged before Delete, using the stored SystemName from the loaded sensor.
            _logger.LogInformation(
                "Deleting layout sensor {SensorId} '{SystemName}'",
                sensor.Id, sensor.SystemName);

            sensor.Delete();

            // Only this save writes what Delete changed; if it throws, the result carries the
            // exception message.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully deleted layout sensor {SensorId}",
                sensor.Id);

            return new DeleteLayoutSensorResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            // Logs command.Id because an exception may be raised before the sensor was found.
            _logger.LogError(ex,
                "Error deleting layout sensor {SensorId}",
                command.Id);

            return new DeleteLayoutSensorResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
