/*
 * Rewrites the automation and capacity keys in a staging yard node's JSON configuration for the
 * current tenant. The handler loads the live node, deserializes its ConfigJson into a key/value
 * map, changes only the keys it owns, serializes the map back through SetConfig and saves. Other
 * keys already in the config pass through unchanged. Any exception is logged and turned into an
 * unsuccessful result.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Updates a staging yard node's configuration including automation mode.
/// </summary>
public class UpdateStagingYardConfigCommandHandler : ICommandHandler<UpdateStagingYardConfigCommand, UpdateStagingYardConfigResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<UpdateStagingYardConfigCommandHandler> _logger;

    public UpdateStagingYardConfigCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<UpdateStagingYardConfigCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<UpdateStagingYardConfigResult> HandleAsync(UpdateStagingYardConfigCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            if (!tenantId.HasValue)
            {
                return new UpdateStagingYardConfigResult { Success = false, ErrorMessage = "Organization context not found" };
            }

            // Get the node
            var node = await _context.LayoutGraphNodes
                .FirstOrDefaultAsync(n =>
                    n.Id == command.NodeId &&
                    n.OrganizationId == tenantId.Value &&
                    n.DeletedAt == null,
                    cancellationToken);

            // Nodes of another tenant and soft-deleted nodes also end up here.
            if (node == null)
            {
                return new UpdateStagingYardConfigResult { Success = false, ErrorMessage = "Yard node not found" };
            }

            // Parse existing config
            var config = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(node.ConfigJson))
            {
                try
                {
                    // Values deserialized as object come back as JsonElement and are written back
                    // as they are, so keys this handler does not know survive the round trip.
                    config = JsonSerializer.Deserialize<Dictionary<string, object>>(node.ConfigJson) ?? new();
                }
                catch
                {
                    // Malformed JSON is discarded instead of failing the update, so the saved
                    // config then holds only the keys set below.
                    config = new Dictionary<string, object>();
                }
            }

            // Update automation mode
            if (command.IsAutomated && !string.IsNullOrEmpty(command.AutomationMode))
            {
                // Both the flag and a non-empty mode are needed; IsAutomated true with an empty
                // mode takes the else branch and is saved as not automated.
                config["mode"] = command.AutomationMode;
                config["isAutomated"] = true;
            }
            else
            {
                // Example: a config holding mode and capacity 4, updated with IsAutomated false
                // and no Capacity, keeps capacity 4, loses mode and gains isAutomated false.
                config.Remove("mode");
                config["isAutomated"] = false;
            }

            // Save capacity if provided
            if (command.Capacity.HasValue)
            {
                // A null Capacity leaves any stored capacity untouched instead of removing it.
                config["capacity"] = command.Capacity.Value;
            }

            // Serialize back
            node.SetConfig(JsonSerializer.Serialize(config));

            // The node was loaded without AsNoTracking, so the change made through SetConfig is
            // written here.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Updated staging yard config for node {NodeId}", command.NodeId);

            return new UpdateStagingYardConfigResult { Success = true };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating staging yard config for node {NodeId}", command.NodeId);
            return new UpdateStagingYardConfigResult { Success = false, ErrorMessage = "An error occurred while updating yard configuration" };
        }
    }
}
