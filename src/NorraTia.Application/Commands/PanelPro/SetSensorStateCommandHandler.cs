/*
 * Sets the state of one sensor in the current organization, saves it, and then tells the panel hub
 * about the change. The handler checks the tenant and that the state is not blank, then loads a
 * non-deleted sensor by ID and organization. It applies the state through the sensor's SetState
 * and saves. It notifies only after that save, passing the sensor's layout ID so the change
 * reaches that layout's panels.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

public class SetSensorStateCommand : ICommand<SetSensorStateResult>
{
    public Guid SensorId { get; set; }
    /// <summary>
    /// Must not be blank; HandleAsync rejects empty or whitespace-only text before any lookup.
    /// </summary>
    public string State { get; set; } = string.Empty;
}

public class SetSensorStateResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class SetSensorStateCommandHandler : ICommandHandler<SetSensorStateCommand, SetSensorStateResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly IPanelHubNotifier _panelHubNotifier;
    private readonly ILogger<SetSensorStateCommandHandler> _logger;

    public SetSensorStateCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        IPanelHubNotifier panelHubNotifier,
        ILogger<SetSensorStateCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _panelHubNotifier = panelHubNotifier;
        _logger = logger;
    }

    public async Task<SetSensorStateResult> HandleAsync(SetSensorStateCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Automatically get organization (tenant) ID from authenticated user context
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new SetSensorStateResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // Validate required fields
            if (string.IsNullOrWhiteSpace(command.State))
            {
                return new SetSensorStateResult
                {
                    Success = false,
                    ErrorMessage = "Sensor state is required"
                };
            }

            // Get sensor
            var sensor = await _context.LayoutSensors
                .FirstOrDefaultAsync(s => s.Id == command.SensorId && s.OrganizationId == tenantId.Value && s.DeletedAt == null, cancellationToken);

            // Null covers an unknown ID, a soft-deleted sensor and a sensor of another
            // organization alike.
            if (sensor == null)
            {
                return new SetSensorStateResult
                {
                    Success = false,
                    ErrorMessage = "Sensor not found"
                };
            }

            // Set state using domain method
            sensor.SetState(command.State);
            // The save comes before the notification, so the hub is told only of a stored state.
            // If the notifier then throws, the state stays saved but the catch still returns
            // Success false.
            await _context.SaveChangesAsync(cancellationToken);

            // Notify panel hub of sensor state change
            await _panelHubNotifier.NotifySensorStateChangedAsync(
                sensor.LayoutId,
                sensor.Id,
                command.State,
                cancellationToken);

            // The notification and this log carry command.State as sent, not a value read back
            // from the sensor.
            _logger.LogInformation(
                "Set sensor {SensorId} '{SystemName}' to {State} in organization {OrganizationId}",
                sensor.Id, sensor.SystemName, command.State, tenantId.Value);

            return new SetSensorStateResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            // Any exception, from the lookup, the save or the notifier, ends here with a fixed
            // message.
            _logger.LogError(ex, "Error setting sensor state for {SensorId}", command.SensorId);
            return new SetSensorStateResult
            {
                Success = false,
                ErrorMessage = "An error occurred while setting the sensor state"
            };
        }
    }
}
