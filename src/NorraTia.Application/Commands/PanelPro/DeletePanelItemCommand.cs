/*
 * Deletes one panel item of the current organization and returns the outcome as a result object.
 * The handler takes the tenant id, searches PanelItems for the given id in that organization with
 * DeletedAt still null, calls Delete on the item and saves the context. A missing tenant, an item
 * that does not match or any thrown exception leads to Success false and a fixed message, so
 * callers never see an exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// Command to delete a panel item
/// </summary>
public class DeletePanelItemCommand : ICommand<DeletePanelItemResult>
{
    /// <summary>
    /// Id of the item to delete; an id from another organization behaves the same as one that does
    /// not exist.
    /// </summary>
    public Guid ItemId { get; set; }
}

/// <summary>
/// Result of deleting a panel item
/// </summary>
public class DeletePanelItemResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Left null when Success is true.
    /// </summary>
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handles the DeletePanelItemCommand
/// </summary>
public class DeletePanelItemCommandHandler
    : ICommandHandler<DeletePanelItemCommand, DeletePanelItemResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeletePanelItemCommandHandler> _logger;

    public DeletePanelItemCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeletePanelItemCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<DeletePanelItemResult> HandleAsync(
        DeletePanelItemCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var tenantId = _tenantService.CurrentTenantId;
            // Checked first so that the query below always runs with a concrete organization id.
            if (tenantId == null)
                return new DeletePanelItemResult { Success = false, ErrorMessage = "Organization context not found" };

            // Items already carrying a DeletedAt value are excluded, so deleting the same item
            // twice gives "Panel item not found" the second time.
            var item = await _context.PanelItems
                .FirstOrDefaultAsync(i => i.Id == command.ItemId &&
                    i.OrganizationId == tenantId.Value &&
                    i.DeletedAt == null, cancellationToken);

            if (item == null)
                return new DeletePanelItemResult { Success = false, ErrorMessage = "Panel item not found" };

            item.Delete();

            // Nothing is written until this call; the success log and result come only after it
            // returns.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Deleted panel item {ItemId} in organization {OrganizationId}",
                command.ItemId, tenantId.Value);

            return new DeletePanelItemResult { Success = true };
        }
        catch (Exception ex)
        {
            // Catching every exception keeps the method's contract of returning a result;
            // cancellation via the token ends here too.
            _logger.LogError(ex, "Error deleting panel item {ItemId}", command.ItemId);
            return new DeletePanelItemResult { Success = false, ErrorMessage = "An error occurred while deleting the panel item" };
        }
    }
}
