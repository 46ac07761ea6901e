/*
 * Updates an existing layout route of the current organization in place. The handler loads the
 * route by Id, tenant and a null DeletedAt. It then passes every field of the command to the
 * entity's Update, UpdateNames and Configure methods, in the same order the create handler uses,
 * and saves once. A missing tenant, no matching route or any exception each give a failed result
 * with a message; success returns the route's Id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.LayoutRoutes;

public class UpdateLayoutRouteCommand : ICommand<UpdateLayoutRouteResult>
{
    public Guid Id { get; set; }
    /// <summary>
    /// Ignored by the handler, which takes the organization from ITenantService.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public string SystemName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Comment { get; set; }
    /// <summary>
    /// This field never arrives as null: when a caller omits it, "Standard" is what gets passed to
    /// Update.
    /// </summary>
    public string RouteType { get; set; } = "Standard";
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

public class UpdateLayoutRouteResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateLayoutRouteCommandHandler : ICommandHandler<UpdateLayoutRouteCommand, UpdateLayoutRouteResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly Microsoft.Extensions.Logging.ILogger<UpdateLayoutRouteCommandHandler> _logger;

    public UpdateLayoutRouteCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        Microsoft.Extensions.Logging.ILogger<UpdateLayoutRouteCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateLayoutRouteResult> HandleAsync(UpdateLayoutRouteCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdateLayoutRouteResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            // A route that exists but belongs to another organization, or has DeletedAt set, is
            // reported as "Route not found" just like an unknown Id.
            var route = await _context.LayoutRoutes
                .FirstOrDefaultAsync(r =>
                    r.Id == command.Id &&
                    r.OrganizationId == tenantId.Value &&
                    r.DeletedAt == null, cancellationToken);

            if (route == null)
            {
                return new UpdateLayoutRouteResult
                {
                    Success = false,
                    ErrorMessage = "Route not found"
                };
            }

            // The log uses the incoming SystemName, that is the new name, not the one stored
            // before the update.
            _logger.LogInformation(
                "Updating layout route {RouteId} '{SystemName}'",
                command.Id, command.SystemName);

            // All six calls receive the command values unconditionally, so a field left null in
            // the command is passed as null rather than skipped. The effect on stored values
            // depends on these entity methods.
            route.Update(command.SystemName, command.UserName, command.RouteType);
            route.UpdateNames(command.UserName, command.Comment);
            route.ConfigureSettings(command.TurnoutSettings, command.SensorSettings, command.SignalSettings);
            route.ConfigureControlTurnout(command.ControlTurnoutId, command.ControlTurnoutState);
            route.ConfigureControlSensor(command.ControlSensorId, command.ControlSensorState);
            route.ConfigureSound(command.PlaySound, command.SoundFile);

            // One SaveChangesAsync writes all changes together; if it throws, the catch below
            // returns the exception message.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Successfully updated layout route {RouteId}",
                route.Id);

            return new UpdateLayoutRouteResult
            {
                Success = true,
                Id = route.Id
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error updating layout route {RouteId}",
                command.Id);

            return new UpdateLayoutRouteResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
