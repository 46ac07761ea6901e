/*
 * Asks the car-card inventory service to bring car locations in line with inventory for one
 * layout, and copies the service's three counters into the command result. On success the counts
 * are logged and returned. Any exception is logged with the layout id and returned as a failure
 * whose counters stay zero.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class SyncLocationsCommand : ICommand<SyncLocationsResult>
{
    public Guid LayoutId { get; set; }
    /// <summary>
    /// OrganizationId is carried on the command but not passed to the service; only LayoutId scopes
    /// the sync.
    /// </summary>
    public Guid OrganizationId { get; set; }
}

public class SyncLocationsResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// These three counts come straight from the service's result and are not recomputed here.
    /// </summary>
    public int ItemsUpdated { get; set; }
    public int ItemsAlreadyInSync { get; set; }
    public int ItemsSkipped { get; set; }
}

public class SyncLocationsCommandHandler : ICommandHandler<SyncLocationsCommand, SyncLocationsResult>
{
    private readonly ICarCardInventoryService _inventoryService;
    private readonly ILogger<SyncLocationsCommandHandler> _logger;

    public SyncLocationsCommandHandler(
        ICarCardInventoryService inventoryService,
        ILogger<SyncLocationsCommandHandler> logger)
    {
        _inventoryService = inventoryService;
        _logger = logger;
    }

    public async Task<SyncLocationsResult> HandleAsync(
        SyncLocationsCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var syncResult = await _inventoryService.SyncLocationsToInventoryAsync(
                command.LayoutId,
                cancellationToken);

            _logger.LogInformation(
                "Location sync completed for layout {LayoutId}: {Updated} updated, {InSync} already in sync, {Skipped} skipped",
                command.LayoutId, syncResult.ItemsUpdated, syncResult.ItemsAlreadyInSync, syncResult.ItemsSkipped);

            // Fields are mapped one by one, so a new counter on the service result needs a
            // matching property here before it is reported.
            return new SyncLocationsResult
            {
                Success = true,
                ItemsUpdated = syncResult.ItemsUpdated,
                ItemsAlreadyInSync = syncResult.ItemsAlreadyInSync,
                ItemsSkipped = syncResult.ItemsSkipped
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error syncing locations for layout {LayoutId}", command.LayoutId);
            return new SyncLocationsResult
            {
                Success = false,
                ErrorMessage = "An error occurred while synchronizing locations to inventory"
            };
        }
    }
}
