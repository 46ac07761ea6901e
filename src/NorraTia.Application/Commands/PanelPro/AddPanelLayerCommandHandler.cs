/*
 * Adds a named layer to an existing panel for the caller's organization. It checks, in order, that
 * an organization context exists, that the name is not blank, and that the panel exists in that
 * organization and is not soft-deleted. It then saves the new layer and returns its id. Every
 * failure, including an exception, comes back as a result with Success false and a message rather
 * than as a thrown exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.PanelPro;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// Id is only set when Success is true; on failure it stays Guid.Empty and ErrorMessage holds the
/// reason.
/// </summary>
public class AddPanelLayerResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}

public class AddPanelLayerCommandHandler : ICommandHandler<AddPanelLayerCommand, AddPanelLayerResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<AddPanelLayerCommandHandler> _logger;

    public AddPanelLayerCommandHandler(IApplicationDbContext context, ITenantService tenantService, ILogger<AddPanelLayerCommandHandler> logger)
    { _context = context; _tenantService = tenantService; _logger = logger; }

    public async Task<AddPanelLayerResult> HandleAsync(AddPanelLayerCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue) return new AddPanelLayerResult { Success = false, ErrorMessage = "Organization context not found" };
            if (string.IsNullOrWhiteSpace(command.Name)) return new AddPanelLayerResult { Success = false, ErrorMessage = "Layer name is required" };

            // The panel must belong to the current organization and have no DeletedAt, so a panel
            // from another organization is reported as "Panel not found", the same as a missing
            // one.
            var panelExists = await _context.PanelDefinitions.AnyAsync(p => p.Id == command.PanelId && p.OrganizationId == tenantId.Value && p.DeletedAt == null, cancellationToken);
            if (!panelExists) return new AddPanelLayerResult { Success = false, ErrorMessage = "Panel not found" };

            // The name is trimmed before storage, so "  Yard  " is stored as "Yard". SortOrder is
            // passed on without any range check here.
            var layer = PanelLayer.Create(command.PanelId, tenantId.Value, command.Name.Trim(), command.SortOrder);
            _context.PanelLayers.Add(layer);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Added layer {LayerId} '{Name}' to panel {PanelId} in organization {OrganizationId}", layer.Id, layer.Name, command.PanelId, tenantId.Value);
            return new AddPanelLayerResult { Success = true, Id = layer.Id };
        }
        catch (Exception ex)
        {
            // Errors from the query or from SaveChangesAsync are logged with the panel id and
            // turned into a generic message, so callers never see the exception itself.
            _logger.LogError(ex, "Error adding layer to panel {PanelId}", command.PanelId);
            return new AddPanelLayerResult { Success = false, ErrorMessage = "An error occurred while adding the panel layer" };
        }
    }
}
