/*
 * Validates the layout id, then asks the inventory service for the layout's sync counts and its
 * unassigned rolling stock. The two calls run one after the other with the same token. The service
 * results are copied field by field into the result DTOs. Any exception is logged with the layout
 * id and returned as a generic failure result, so nothing is thrown back to the caller.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetCarCardInventoryStatusQueryHandler
    : IQueryHandler<GetCarCardInventoryStatusQuery, GetCarCardInventoryStatusResult>
{
    private readonly ICarCardInventoryService _inventoryService;
    private readonly ILogger<GetCarCardInventoryStatusQueryHandler> _logger;

    public GetCarCardInventoryStatusQueryHandler(
        ICarCardInventoryService inventoryService,
        ILogger<GetCarCardInventoryStatusQueryHandler> logger)
    {
        _inventoryService = inventoryService;
        _logger = logger;
    }

    public async Task<GetCarCardInventoryStatusResult> HandleAsync(
        GetCarCardInventoryStatusQuery query,
        CancellationToken cancellationToken = default)
    {
        // An empty Guid is rejected before any service call is made.
        if (query.LayoutId == Guid.Empty)
        {
            return new GetCarCardInventoryStatusResult
            {
                Success = false,
                ErrorMessage = "Layout is required"
            };
        }

        try
        {
            // When FreightCarsOnly is false, null is passed to the service instead of a filter
            // object.
            var filter = query.FreightCarsOnly
                ? new CarTypeFilter { FreightCarsOnly = true }
                : null;

            // The sync status does not depend on the filter; only the unassigned list receives it.
            var syncStatus = await _inventoryService.GetSyncStatusAsync(query.LayoutId, cancellationToken);
            var unassigned = await _inventoryService.GetUnassignedRollingStockAsync(
                query.LayoutId,
                filter,
                cancellationToken);

            return new GetCarCardInventoryStatusResult
            {
                Success = true,
                SyncStatus = new CarCardSyncStatusDto
                {
                    TotalCarCards = syncStatus.TotalCarCards,
                    LinkedCount = syncStatus.LinkedCount,
                    UnlinkedCount = syncStatus.UnlinkedCount,
                    OutOfSyncCount = syncStatus.OutOfSyncCount,
                    LastSyncedAt = syncStatus.LastSyncedAt
                },
                UnassignedRollingStock = unassigned.Select(item => new UnassignedRollingStockDto
                {
                    Id = item.Id,
                    ReportingMarks = item.ReportingMarks,
                    CarType = item.CarType,
                    AarCode = item.AarCode,
                    HomeRoad = item.HomeRoad,
                    Capacity = item.Capacity
                }).ToList()
            };
        }
        catch (Exception ex)
        {
            // This also catches OperationCanceledException, so a cancelled request comes back as
            // this failure result rather than as a thrown cancellation.
            _logger.LogError(ex,
                "Error loading car card inventory status for layout {LayoutId}",
                query.LayoutId);

            return new GetCarCardInventoryStatusResult
            {
                Success = false,
                ErrorMessage = "Unable to load car card inventory status"
            };
        }
    }
}
