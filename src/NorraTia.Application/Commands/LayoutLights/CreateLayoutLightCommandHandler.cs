/*
 * Creates a layout light for the current tenant and reports the new Id or an error message in a
 * CreateLayoutLightResult. The organization comes from ITenantService, and LayoutLight.Create
 * builds the entity. The names, address, intensity, control bindings and optional position are
 * then set through separate entity methods before the light is added and saved. Exceptions are
 * logged, and their message is returned to the caller.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.LayoutLights;

/// <summary>
/// Handler for CreateLayoutLightCommand
/// </summary>
public class CreateLayoutLightCommandHandler : ICommandHandler<CreateLayoutLightCommand, CreateLayoutLightResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<CreateLayoutLightCommandHandler> _logger;

    public CreateLayoutLightCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<CreateLayoutLightCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<CreateLayoutLightResult> HandleAsync(
        CreateLayoutLightCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing tenant is returned here as a failed result rather than thrown, so it never
            // reaches the catch block.
            var organizationId = _tenantService.CurrentTenantId;
            if (organizationId == null)
            {
                return new CreateLayoutLightResult
                {
                    Success = false,
                    ErrorMessage = "Organization context not found"
                };
            }

            _logger.LogInformation("Creating layout light '{SystemName}' for layout {LayoutId}",
                command.SystemName, command.LayoutId);

            // Create light using factory method
            var light = NorraTia.Domain.Entities.LayoutLight.Create(
                layoutId: command.LayoutId,
                organizationId: organizationId.Value,
                systemName: command.SystemName,
                userName: command.UserName,
                lightType: command.LightType);

            // Update optional properties
            light.UpdateNames(command.UserName, command.Comment);
            // These three calls run on every create, passing the command's values unchanged, nulls
            // included.
            light.ConfigureAddress(command.LightAddress);
            light.ConfigureIntensity(command.MinIntensity, command.MaxIntensity, command.TransitionTime);
            light.ConfigureControl(command.ControlSensorId, command.ControlTurnoutId);

            // Set initial position
            if (command.X.HasValue && command.Y.HasValue)
            {
                // The position is set only when both X and Y are present. For example, X of 4.5
                // with no Y leaves the light without a position from this handler.
                light.SetPosition(command.X.Value, command.Y.Value);
            }

            await _context.LayoutLights.AddAsync(light, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully created layout light {LightId}", light.Id);

            return new CreateLayoutLightResult
            {
                Success = true,
                Id = light.Id
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating layout light '{SystemName}'", command.SystemName);
            // Unlike the kit handlers, this handler passes the raw exception message back in
            // ErrorMessage.
            return new CreateLayoutLightResult
            {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }
}
