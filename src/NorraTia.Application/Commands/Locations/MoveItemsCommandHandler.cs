/*
 * Moves a list of rolling-stock items to one destination location for the current tenant and
 * writes one location history entry per moved item. HandleAsync runs its checks in a fixed order:
 * a tenant is present, the item list is non-empty, the destination exists and is active, the
 * destination has room, each requested id was found, and the optional source location matches. Any
 * failed check returns a Failure result before any entity is changed. The location changes and
 * history entries are then saved together by one CommitAsync call, and any exception is logged and
 * returned as a generic Failure.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Locations;

/// <summary>
/// Handler for moving items (rolling stock) to a new location
/// </summary>
public class MoveItemsCommandHandler : ICommandHandler<MoveItemsCommand, Result<bool>>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly ITenantService _tenantService;
    private readonly ICurrentUserService _currentUserService;
    private readonly ILogger<MoveItemsCommandHandler> _logger;

    public MoveItemsCommandHandler(
        IUnitOfWork unitOfWork,
        ITenantService tenantService,
        ICurrentUserService currentUserService,
        ILogger<MoveItemsCommandHandler> logger)
    {
        _unitOfWork = unitOfWork;
        _tenantService = tenantService;
        _currentUserService = currentUserService;
        _logger = logger;
    }

    public async Task<Result<bool>> HandleAsync(
        MoveItemsCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var orgId = _tenantService.GetCurrentTenantId();
            // An empty tenant id counts as having no organization context, so the handler returns
            // before the unit of work is scoped to any tenant.
            if (orgId == Guid.Empty)
            {
                return Result<bool>.Failure("No organization context available");
            }

            // Set the tenant context for repository queries
            _unitOfWork.SetTenantId(orgId);

            // A null or empty list is rejected here, before the destination lookup or any item
            // query runs.
            if (command.ItemIds == null || command.ItemIds.Count == 0)
            {
                return Result<bool>.Failure("No items specified");
            }

            // Validate destination location exists and is active
            var destination = await _unitOfWork.Locations.Query()
                .AsNoTracking()
                .SingleOrDefaultAsync(l => l.Id == command.DestinationLocationId, cancellationToken);

            if (destination == null)
            {
                return Result<bool>.Failure("Destination location not found");
            }

            if (!destination.IsActive)
            {
                return Result<bool>.Failure("Destination location is inactive");
            }

            // Check capacity if set
            if (destination.Capacity.HasValue)
            {
                // The count covers every item now at the destination. For example, with capacity
                // 10, 8 items already there and 3 requested, 8 + 3 = 11 > 10, and the message
                // reports an excess of 1.
                var currentCount = await _unitOfWork.RollingStocks.CountAsync(
                    rs => rs.LocationId == destination.Id, cancellationToken);
                var incomingCount = command.ItemIds.Count;
                if (currentCount + incomingCount > destination.Capacity.Value)
                {
                    return Result<bool>.Failure(
                        $"Destination would exceed capacity by {currentCount + incomingCount - destination.Capacity.Value} items");
                }
            }

            // Load all items
            var items = await _unitOfWork.RollingStocks.Query()
                .Where(rs => command.ItemIds.Contains(rs.Id))
                .ToListAsync(cancellationToken);

            // A count mismatch means some ids matched no row. Except then removes the loaded ids
            // from the requested ones, so only the ids that were not found are named in the error.
            if (items.Count != command.ItemIds.Count)
            {
                var foundIds = items.Select(i => i.Id).ToArray();
                var missingIds = command.ItemIds.Except(foundIds).ToArray();
                return Result<bool>.Failure($"One or more items not found: {string.Join(", ", missingIds)}");
            }

            // If source location is specified, validate items are at that location
            if (command.SourceLocationId.HasValue)
            {
                // This runs only when a source location is given. Any loaded item whose LocationId
                // differs from it fails the whole move, and the offending ids are listed.
                var itemsNotAtSource = items.Where(i => i.LocationId != command.SourceLocationId.Value).ToList();
                if (itemsNotAtSource.Any())
                {
                    return Result<bool>.Failure(
                        $"Items not in expected source location: {string.Join(", ", itemsNotAtSource.Select(i => i.Id))}");
                }
            }

            // The user id is read once, so every history entry in this batch records the same
            // performer.
            var performedById = _currentUserService.UserId;

            // Move all items
            foreach (var item in items)
            {
                // The old location is captured before UpdateLocation overwrites it, so the history
                // entry can record both the from and the to location.
                var oldLocationId = item.LocationId;
                // The item's current StorageLocation is passed back in, so only the location id
                // changes.
                item.UpdateLocation(destination.Id, item.StorageLocation);

                // Record in location history
                var historyEntry = LocationHistory.Create(
                    orgId,
                    item.Id,
                    oldLocationId,
                    destination.Id,
                    performedById,
                    DateTime.UtcNow,
                    command.Reason);

                // DateTime.UtcNow is evaluated per item, so entries in one batch can differ
                // slightly in timestamp.
                await _unitOfWork.LocationHistories.AddAsync(historyEntry, cancellationToken);
            }

            // The items were queried without AsNoTracking, unlike the destination, and CommitAsync
            // is left to persist their location changes together with the added history entries.
            await _unitOfWork.CommitAsync(cancellationToken);

            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            // The exception goes only to the log, and the caller receives a fixed message that
            // does not include its details.
            _logger.LogError(ex, "Error moving items to location {DestinationLocationId}", command.DestinationLocationId);
            return Result<bool>.Failure("An error occurred while moving items");
        }
    }
}
