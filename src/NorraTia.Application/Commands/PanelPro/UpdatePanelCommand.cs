/*
 * Updates the name, description and grid appearance of a panel in the current tenant. The handler
 * checks for a tenant, rejects a blank name, finds the panel by id within the tenant's
 * organization, passes all command values to Update and saves. Failures are returned in the result
 * rather than thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.SharedKernel;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Commands.PanelPro;

public class UpdatePanelCommand : ICommand<UpdatePanelResult>
{
    public System.Guid PanelId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// These defaults are what Update receives when a caller omits the fields, so a partial request
    /// sends the default values.
    /// </summary>
    public string BackgroundColor { get; set; } = "#1a1a2e";
    public int GridSize { get; set; } = 20;
    public bool SnapToGrid { get; set; } = true;
    public bool ShowGrid { get; set; } = true;
}

public class UpdatePanelResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdatePanelCommandHandler : ICommandHandler<UpdatePanelCommand, UpdatePanelResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdatePanelCommandHandler> _logger;

    public UpdatePanelCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdatePanelCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdatePanelResult> HandleAsync(UpdatePanelCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdatePanelResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // This check runs before the lookup, so a whitespace-only name such as "  " is
            // rejected even when the panel id does not exist.
            if (string.IsNullOrWhiteSpace(command.Name))
            {
                return new UpdatePanelResult { Success = false, ErrorMessage = "Panel name is required" };
            }

            // Panels of other organizations, and soft-deleted panels, are reported as not found.
            var panel = await _context.PanelDefinitions
                .FirstOrDefaultAsync(p => p.Id == command.PanelId && p.OrganizationId == tenantId.Value && p.DeletedAt == null, cancellationToken);

            if (panel == null)
            {
                return new UpdatePanelResult { Success = false, ErrorMessage = "Panel not found" };
            }

            // The name is trimmed before storing, so " Main " is passed as "Main"; the colour and
            // grid values are passed unchecked.
            panel.Update(
                command.Name.Trim(),
                command.Description,
                command.BackgroundColor,
                command.GridSize,
                command.SnapToGrid,
                command.ShowGrid);

            // Changes are written only here.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated panel {PanelId} '{Name}' in organization {OrganizationId}",
                panel.Id, panel.Name, tenantId.Value);

            return new UpdatePanelResult { Success = true };
        }
        catch (System.Exception ex)
        {
            // Lookup, Update and save failures are logged with the panel id and returned with a
            // generic message.
            _logger.LogError(ex, "Error updating panel {PanelId}", command.PanelId);
            return new UpdatePanelResult { Success = false, ErrorMessage = "An error occurred while updating the panel" };
        }
    }
}
