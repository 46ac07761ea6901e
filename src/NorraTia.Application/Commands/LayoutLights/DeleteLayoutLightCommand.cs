/*
 * Deletes a layout light of the current tenant and reports success or an error message in a
 * DeleteLayoutLightResult. The handler scopes the lookup by the tenant from ITenantService and
 * finds a light that is not yet deleted. It then calls the light's Delete method and saves.
 * Exceptions are logged, and their message is returned.
 */
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.LayoutLights;

public class DeleteLayoutLightCommand : ICommand<DeleteLayoutLightResult>
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
}

/// <summary>
/// Whenever the handler sets Success to false, it also fills ErrorMessage.
/// </summary>
public class DeleteLayoutLightResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class DeleteLayoutLightCommandHandler : ICommandHandler<DeleteLayoutLightCommand, DeleteLayoutLightResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteLayoutLightCommandHandler> _logger;

    public DeleteLayoutLightCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteLayoutLightCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<DeleteLayoutLightResult> HandleAsync(
        DeleteLayoutLightCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (tenantId == null)
            {
                return new DeleteLayoutLightResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // The lookup skips lights whose DeletedAt is set, so deleting the same light twice
            // yields "Light not found" on the second call. The organization filter uses the tenant
            // service's value.
            var light = await _context.LayoutLights
                .Where(l => l.Id == command.Id && l.OrganizationId == tenantId.Value && l.DeletedAt == null)
                .FirstOrDefaultAsync(cancellationToken);

            if (light == null)
            {
                return new DeleteLayoutLightResult { Success = false, ErrorMessage = "Light not found" };
            }

            _logger.LogInformation("Deleting layout light {LightId} '{SystemName}'", light.Id, light.SystemName);

            // Delete changes the loaded entity, but nothing is written until SaveChangesAsync.
            // Success is reported only after the save completes.
            light.Delete();
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Successfully deleted layout light {LightId}", light.Id);

            return new DeleteLayoutLightResult { Success = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting layout light {LightId}", command.Id);
            return new DeleteLayoutLightResult { Success = false, ErrorMessage = ex.Message };
        }
    }
}
