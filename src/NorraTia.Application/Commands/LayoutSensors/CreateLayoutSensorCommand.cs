/*
 * Creates a layout sensor for the current organization. After LayoutSensor.Create, the handler
 * sets the names and the address configuration. It links a block and sets a position only when
 * those values are supplied, then adds and saves the sensor. A missing tenant and any exception
 * are reported as failed results carrying a message instead of being thrown.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutSensors;

public class CreateLayoutSensorCommand : ICommand<CreateLayoutSensorResult>
{
    public Guid LayoutId { get; set; }
    /// <summary>
    /// Not read by the handler; the organization is the tenant service's current tenant.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Comment { get; set; }
    public string SensorType { get; set; } = "Occupancy";
    public string? SensorAddress { get; set; }
    /// <summary>
    /// Passed to ConfigureAddress together with SensorAddress and DebounceMs; InvertedLogic is
    /// false when omitted.
    /// </summary>
    public bool InvertedLogic { get; set; }
    public int? DebounceMs { get; set; }
    public Guid? AssociatedBlockId { get; set; }
    public decimal? X { get; set; }
    public decimal? Y { get; set; }
}

public class CreateLayoutSensorResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CreateLayoutSensorCommandHandler : ICommandHandler<CreateLayoutSensorCommand, CreateLayoutSensorResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly Microsoft.Extensions.Logging.ILogger<CreateLayoutSensorCommandHandler> _logger;

    public CreateLayoutSensorCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        Microsoft.Extensions.Logging.ILogger<CreateLayoutSensorCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateLayoutSensorResult> HandleAsync(CreateLayoutSensorCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // With no current tenant the handler stops here, before logging or creating anything.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new CreateLayoutSensorResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            _logger.LogInformation(
                "Creating layout sensor '{SystemName}' for layout {LayoutId}",
                command.SystemName, command.LayoutId);

            var sensor = LayoutSensor.Create(
                command.LayoutId,
                tenantId.Value,
                command.SystemName,
                command.UserName,
                command.SensorType);

            sensor.UpdateNames(command.UserName, command.Comment);
            sensor.ConfigureAddress(command.SensorAddress, command.InvertedLogic, command.DebounceMs);

            // The block link is made only when an Id is given; without one, AssociateWithBlock is
            // not called.
            if (command.AssociatedBlockId.HasValue)
            {
                sensor.AssociateWithBlock(command.AssociatedBlockId.Value);
            }

            // A position needs both coordinates: X = 12.5 with Y = null skips SetPosition
            // entirely, with no error reported.
            if (command.X.HasValue && command.Y.HasValue)
            {
                sensor.SetPosition(command.X.Value, command.Y.Value);
            }

            // Nothing is stored until SaveChangesAsync, so an exception in an earlier step leaves
            // the database unchanged.
            await _context.LayoutSensors.AddAsync(sensor, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully created layout sensor {SensorId}",
                sensor.Id);

            return new CreateLayoutSensorResult
            {
                Success = true,
                Id = sensor.Id
            };
        }
        catch (Exception ex)
        {
            // Because Exception is caught, a cancelled token also ends here and is returned as a
            // failure rather than thrown.
            _logger.LogError(ex,
                "Error creating layout sensor '{SystemName}'",
                command.SystemName);

            return new CreateLayoutSensorResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
