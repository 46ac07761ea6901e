/*
 * Creates a layout route for the current organization and reports the outcome as a result object
 * rather than by throwing. The handler reads the tenant from ITenantService and builds the entity
 * through LayoutRoute.Create. It then applies the names, settings, control turnout, control sensor
 * and sound from the command, adds the route to the context and saves. Any exception, cancellation
 * included, is caught, logged and returned as a failed result carrying the exception message.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutRoutes;

public class CreateLayoutRouteCommand : ICommand<CreateLayoutRouteResult>
{
    public Guid LayoutId { get; set; }
    /// <summary>
    /// The handler never reads this value; the organization comes from the tenant service instead.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Comment { get; set; }
    public string RouteType { get; set; } = "Standard";
    /// <summary>
    /// The three settings strings are passed to ConfigureSettings as they are; their format is not
    /// checked in this handler.
    /// </summary>
    public string? TurnoutSettings { get; set; }
    public string? SensorSettings { get; set; }
    public string? SignalSettings { get; set; }
    public Guid? ControlTurnoutId { get; set; }
    public string? ControlTurnoutState { get; set; }
    public Guid? ControlSensorId { get; set; }
    public string? ControlSensorState { get; set; }
    public bool PlaySound { get; set; }
    public string? SoundFile { get; set; }
}

public class CreateLayoutRouteResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CreateLayoutRouteCommandHandler : ICommandHandler<CreateLayoutRouteCommand, CreateLayoutRouteResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly Microsoft.Extensions.Logging.ILogger<CreateLayoutRouteCommandHandler> _logger;

    public CreateLayoutRouteCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        Microsoft.Extensions.Logging.ILogger<CreateLayoutRouteCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateLayoutRouteResult> HandleAsync(CreateLayoutRouteCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Without a current tenant the handler returns a failure before logging or touching
            // the database.
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new CreateLayoutRouteResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            _logger.LogInformation(
                "Creating layout route '{SystemName}' for layout {LayoutId}",
                command.SystemName, command.LayoutId);

            var route = LayoutRoute.Create(
                command.LayoutId,
                tenantId.Value,
                command.SystemName,
                command.UserName,
                command.RouteType);

            // UserName was already passed to Create and is passed again here with Comment. Each
            // Configure call below also receives the command values as they are, nulls included.
            route.UpdateNames(command.UserName, command.Comment);
            route.ConfigureSettings(command.TurnoutSettings, command.SensorSettings, command.SignalSettings);
            route.ConfigureControlTurnout(command.ControlTurnoutId, command.ControlTurnoutState);
            route.ConfigureControlSensor(command.ControlSensorId, command.ControlSensorState);
            route.ConfigureSound(command.PlaySound, command.SoundFile);

            // AddAsync only stages the route; nothing reaches the database until SaveChangesAsync,
            // so an exception in any earlier step leaves nothing stored.
            await _context.LayoutRoutes.AddAsync(route, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully created layout route {RouteId}",
                route.Id);

            return new CreateLayoutRouteResult
            {
                Success = true,
                Id = route.Id
            };
        }
        catch (Exception ex)
        {
            // Catching Exception also catches OperationCanceledException, so a cancelled request
            // comes back as Success false with the cancellation message instead of propagating.
            _logger.LogError(ex,
                "Error creating layout route '{SystemName}'",
                command.SystemName);

            return new CreateLayoutRouteResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
