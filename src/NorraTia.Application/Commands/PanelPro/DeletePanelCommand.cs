/*
 * Deletes one panel definition of the current organization and returns a success flag with an
 * optional message instead of throwing. The handler gets the tenant id, queries PanelDefinitions
 * for the requested id within that organization where DeletedAt is null, calls Delete on the
 * entity and saves. Each failure path, whether no tenant, no match or an exception, returns
 * Success false with a fixed text.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// Command to delete a panel
/// </summary>
public class DeletePanelCommand : ICommand<DeletePanelResult>
{
    /// <summary>
    /// Must name a panel of the caller's organization; otherwise the handler reports it as not
    /// found.
    /// </summary>
    public Guid PanelId { get; set; }
}

/// <summary>
/// Result of deleting a panel
/// </summary>
public class DeletePanelResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handles the DeletePanelCommand
/// </summary>
public class DeletePanelCommandHandler
    : ICommandHandler<DeletePanelCommand, DeletePanelResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeletePanelCommandHandler> _logger;

    public DeletePanelCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeletePanelCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<DeletePanelResult> HandleAsync(
        DeletePanelCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // A null tenant id ends the call early, so no query runs without an organization
            // filter.
            if (tenantId == null)
                return new DeletePanelResult { Success = false, ErrorMessage = "Organization context not found" };

            // Matching on OrganizationId keeps one organization from deleting another's panel, and
            // the DeletedAt check makes a second delete of the same panel return not found.
            var panel = await _context.PanelDefinitions
                .FirstOrDefaultAsync(p => p.Id == command.PanelId &&
                    p.OrganizationId == tenantId.Value &&
                    p.DeletedAt == null, cancellationToken);

            if (panel == null)
                return new DeletePanelResult { Success = false, ErrorMessage = "Panel not found" };

            panel.Delete();

            // Saving after Delete persists whatever the entity changed; if this throws, the catch
            // below returns the generic failure.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Deleted panel {PanelId} in organization {OrganizationId}",
                command.PanelId, tenantId.Value);

            return new DeletePanelResult { Success = true };
        }
        catch (Exception ex)
        {
            // The exception is logged with the panel id, while the caller sees only the fixed
            // message.
            _logger.LogError(ex, "Error deleting panel {PanelId}", command.PanelId);
            return new DeletePanelResult { Success = false, ErrorMessage = "An error occurred while deleting the panel" };
        }
    }
}
