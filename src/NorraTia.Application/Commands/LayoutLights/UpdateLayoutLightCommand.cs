/*
 * Updates an existing, not deleted layout light of the current tenant from a full set of values
 * and reports the outcome in an UpdateLayoutLightResult. The handler loads the light by Id within
 * the tenant from ITenantService. It applies the command through the entity's Update, UpdateNames,
 * configuration and position methods, then saves. A missing tenant or light returns a failed
 * result with a message. Exceptions are logged, and their message is returned.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.LayoutLights;

/// <summary>
/// Update a layout light, including its address, control sensor and turnout bindings.
/// </summary>
public class UpdateLayoutLightCommand : ICommand<UpdateLayoutLightResult>
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }

    public string SystemName { get; set; } = string.Empty;
    public string? UserName { get; set; }
    public string? Comment { get; set; }
    /// <summary>
    /// This default applies when the caller leaves LightType unset.
    /// </summary>
    public string LightType { get; set; } = "Standard";

    public string? LightAddress { get; set; }
    public int? MinIntensity { get; set; }
    public int? MaxIntensity { get; set; }
    public int? TransitionTime { get; set; }

    public Guid? ControlSensorId { get; set; }
    public Guid? ControlTurnoutId { get; set; }

    /// <summary>
    /// X and Y take effect only as a pair.
    /// </summary>
    public decimal? X { get; set; }
    public decimal? Y { get; set; }
}

public class UpdateLayoutLightResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Id is filled only on success, so failed results leave it as Guid.Empty.
    /// </summary>
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateLayoutLightCommandHandler : ICommandHandler<UpdateLayoutLightCommand, UpdateLayoutLightResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateLayoutLightCommandHandler> _logger;

    public UpdateLayoutLightCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateLayoutLightCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateLayoutLightResult> HandleAsync(
        UpdateLayoutLightCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new UpdateLayoutLightResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            var light = await _context.LayoutLights
                .Where(l => l.Id == command.Id && l.OrganizationId == tenantId.Value && l.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (light == null)
            {
                return new UpdateLayoutLightResult { Success = false, ErrorMessage = "Light not found" };
            }

            _logger.LogInformation("Updating layout light {LightId} '{SystemName}'", command.Id, command.SystemName);

            // UserName is passed to both Update and UpdateNames, while Comment goes only to
            // UpdateNames. The address, intensity and control settings are then set from the
            // command as given, nulls included.
            light.Update(command.SystemName, command.UserName, command.LightType);
            light.UpdateNames(command.UserName, command.Comment);
            light.ConfigureAddress(command.LightAddress);
            light.ConfigureIntensity(command.MinIntensity, command.MaxIntensity, command.TransitionTime);
            light.ConfigureControl(command.ControlSensorId, command.ControlTurnoutId);

            // Without both coordinates, the stored position stays as it was. For example, X of 10
            // with Y missing skips SetPosition.
            if (command.X.HasValue && command.Y.HasValue)
            {
                light.SetPosition(command.X.Value, command.Y.Value);
            }

            // The light came from the context's own query, so saving writes the changes without an
            // AddAsync call.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully updated layout light {LightId}", light.Id);

            return new UpdateLayoutLightResult { Success = true, Id = light.Id };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating layout light {LightId}", command.Id);
            return new UpdateLayoutLightResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}
