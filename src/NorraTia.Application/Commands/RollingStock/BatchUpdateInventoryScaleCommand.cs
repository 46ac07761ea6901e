/*
 * Sets one scale value on a batch of rolling stock items in a given organization, provided the
 * requesting user has an active membership there. The flow is: validate the list size and the
 * scale text, confirm membership, load the matching items in one query, call UpdateScale on each,
 * then save once. Exceptions from individual items are caught per item, so a single bad item adds
 * to FailureCount and Errors without stopping the others.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RollingStock;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RollingStock;

public class BatchUpdateInventoryScaleCommand : ICommand<Result<BatchOperationResult>>
{
    public Guid OrganizationId { get; set; }
    public Guid RequestingUserId { get; set; }
    public List<Guid> ItemIds { get; set; } = new();
    public string NewScale { get; set; } = string.Empty;
}

public class BatchUpdateInventoryScaleCommandHandler
    : ICommandHandler<BatchUpdateInventoryScaleCommand, Result<BatchOperationResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<BatchUpdateInventoryScaleCommandHandler> _logger;

    public BatchUpdateInventoryScaleCommandHandler(
        IApplicationDbContext context,
        ILogger<BatchUpdateInventoryScaleCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<BatchOperationResult>> HandleAsync(
        BatchUpdateInventoryScaleCommand command,
        CancellationToken cancellationToken)
    {
        // Validate
        if (command.ItemIds.Count == 0)
            return Result<BatchOperationResult>.Failure("No items specified for update.");

        if (command.ItemIds.Count > 1000)
            return Result<BatchOperationResult>.Failure("Maximum 1000 items can be updated at once.");

        // Null, empty and whitespace-only scale values are all refused before any database access.
        if (string.IsNullOrWhiteSpace(command.NewScale))
            return Result<BatchOperationResult>.Failure("Scale is required.");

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

        // Ids that match no item of this organization that is not deleted are silently skipped.
        // The batch only fails here when none of them match.
        if (items.Count == 0)
            return Result<BatchOperationResult>.Failure("No items found to update.");

        foreach (var item in items)
        {
            try
            {
                item.UpdateScale(command.NewScale);
                result.SuccessCount++;
            }
            catch (Exception ex)
            {
                result.FailureCount++;
                result.Errors.Add($"Item {item.Id}: {ex.Message}");
                _logger.LogError(ex, "Failed to update item {ItemId}", item.Id);
            }
        }

        await _context.SaveChangesAsync(cancellationToken);

        // The logged count is SuccessCount, not the requested count. For example, 4 ids with 3
        // matched and all succeeding logs 3.
        _logger.LogInformation(
            "Batch updated scale for {Count} items to '{Scale}'",
            result.SuccessCount,
            command.NewScale);

        return Result<BatchOperationResult>.Success(result);
    }
}
