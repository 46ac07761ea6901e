/*
 * Sets one new storage location text on a batch of an organization's rolling stock items, for a
 * requesting user who must be an active member of that organization. Input checks run first: the
 * list must be non-empty with at most 1000 ids, and the location must not be blank. The membership
 * lookup follows. One query then loads that organization's items that are not deleted, and each
 * item gets UpdateStorageLocation. A single SaveChangesAsync commits them, while an item that
 * throws is logged and recorded in the result's counts and messages.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

public class BatchUpdateInventoryLocationCommand : ICommand<Result<BatchOperationResult>>
{
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
    public List<Guid> ItemIds { get; set; } = new();
    public string NewLocation { get; set; } = string.Empty;
}

public class BatchUpdateInventoryLocationCommandHandler
    : ICommandHandler<BatchUpdateInventoryLocationCommand, Result<BatchOperationResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<BatchUpdateInventoryLocationCommandHandler> _logger;

    public BatchUpdateInventoryLocationCommandHandler(
        IApplicationDbContext context,
        ILogger<BatchUpdateInventoryLocationCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<BatchOperationResult>> HandleAsync(
        BatchUpdateInventoryLocationCommand command,
        CancellationToken cancellationToken)
    {
        // Validate
        if (command.ItemIds.Count == 0)
            return Result<BatchOperationResult>.Failure("No items specified for update.");

        if (command.ItemIds.Count > 1000)
            return Result<BatchOperationResult>.Failure("Maximum 1000 items can be updated at once.");

        // Whitespace-only text such as "   " fails here. Any other value is passed through
        // unchanged, with no trimming.
        if (string.IsNullOrWhiteSpace(command.NewLocation))
            return Result<BatchOperationResult>.Failure("Location is required.");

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

        // Only items found by the query reach the loop, so unknown, foreign or deleted ids appear
        // in neither SuccessCount nor FailureCount.
        if (items.Count == 0)
            return Result<BatchOperationResult>.Failure("No items found to update.");

        foreach (var item in items)
        {
            try
            {
                item.UpdateStorageLocation(command.NewLocation);
                result.SuccessCount++;
            }
            catch (Exception ex)
            {
                result.FailureCount++;
                result.Errors.Add($"Item {item.Id}: {ex.Message}");
                _logger.LogError(ex, "Failed to update item {ItemId}", item.Id);
            }
        }

        // One save covers every successful update. It is reached even if every item threw, and in
        // that case a Success result with zero successes is returned.
        await _context.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Batch updated location for {Count} items to '{Location}'",
            result.SuccessCount,
            command.NewLocation);

        return Result<BatchOperationResult>.Success(result);
    }
}
