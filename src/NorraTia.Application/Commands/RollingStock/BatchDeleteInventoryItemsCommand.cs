/*
 * Deletes a batch of rolling stock items that belong to one organization, on behalf of a user who
 * must hold an active membership in it. The handler first rejects an empty or oversized id list
 * and then checks membership. It loads every matching item in a single query, calls each entity's
 * own Delete, and persists the changes with one save at the end. An exception on one item is
 * counted and recorded in the returned BatchOperationResult, and the rest of the batch continues.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

public class BatchDeleteInventoryItemsCommand : ICommand<Result<BatchOperationResult>>
{
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
    public List<Guid> ItemIds { get; set; } = new();
}

public class BatchDeleteInventoryItemsCommandHandler
    : ICommandHandler<BatchDeleteInventoryItemsCommand, Result<BatchOperationResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<BatchDeleteInventoryItemsCommandHandler> _logger;

    public BatchDeleteInventoryItemsCommandHandler(
        IApplicationDbContext context,
        ILogger<BatchDeleteInventoryItemsCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<BatchOperationResult>> HandleAsync(
        BatchDeleteInventoryItemsCommand command,
        CancellationToken cancellationToken)
    {
        // Validate
        if (command.ItemIds.Count == 0)
            return Result<BatchOperationResult>.Failure("No items specified for deletion.");

        // The cap counts list entries including duplicates, so 1001 copies of one id are rejected
        // even though they name a single item.
        if (command.ItemIds.Count > 1000)
            return Result<BatchOperationResult>.Failure("Maximum 1000 items can be deleted at once.");

        // Validate membership
        var isMember = await _context.OrganizationMemberships.AnyAsync(
            om => om.OrganizationId == command.OrganizationId
               && om.UserId == command.RequestingUserId
               && om.DeletedAt == null,
            cancellationToken);

        if (!isMember)
            return Result<BatchOperationResult>.Failure("You are not a member of this organization.");

        var result = new BatchOperationResult();

        // Fetch all matching items in one query
        var items = await _context.RollingStocks
            .Where(i => command.ItemIds.Contains(i.Id)
                     && i.OrganizationId == command.OrganizationId
                     && i.DeletedAt == null)
            .ToListAsync(cancellationToken);

        // The query drops ids that belong to another organization, are already deleted or don't
        // exist, and these are not counted as failures. For example, 5 requested ids with 3 found
        // and 1 throwing gives SuccessCount 2 and FailureCount 1.
        if (items.Count == 0)
            return Result<BatchOperationResult>.Failure("No items found to delete.");

        foreach (var item in items)
        {
            try
            {
                item.Delete();
                result.SuccessCount++;
            }
            catch (Exception ex)
            {
                result.FailureCount++;
                result.Errors.Add($"Item {item.Id}: {ex.Message}");
                _logger.LogError(ex, "Failed to delete item {ItemId}", item.Id);
            }
        }

        // This save runs even when some items threw, so every item whose Delete succeeded is
        // persisted in one save.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Batch deleted {Count} inventory items for org {OrgId}",
            result.SuccessCount,
            command.OrganizationId);

        return Result<BatchOperationResult>.Success(result);
    }
}
