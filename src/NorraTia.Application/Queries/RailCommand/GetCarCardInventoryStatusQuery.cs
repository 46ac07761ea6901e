/*
 * Defines the request and result shapes for reading one layout's car card inventory status. The
 * request names the layout and, by default, asks for freight cars only. The result's SyncStatus
 * and UnassignedRollingStock start out initialized, so they are non-null even on a failure result.
 */
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.RailCommand;

public class GetCarCardInventoryStatusQuery : IQuery<GetCarCardInventoryStatusResult>
{
    public Guid LayoutId { get; set; }
    /// <summary>
    /// Defaults to true, so callers must set it to false explicitly to drop the freight-only
    /// filter.
    /// </summary>
    public bool FreightCarsOnly { get; set; } = true;
}

public class GetCarCardInventoryStatusResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public CarCardSyncStatusDto SyncStatus { get; set; } = new();
    public List<UnassignedRollingStockDto> UnassignedRollingStock { get; set; } = new();
}

public class CarCardSyncStatusDto
{
    public int TotalCarCards { get; set; }
    public int LinkedCount { get; set; }
    public int UnlinkedCount { get; set; }
    public int OutOfSyncCount { get; set; }
    public DateTime? LastSyncedAt { get; set; }
}

public class UnassignedRollingStockDto
{
    public Guid Id { get; set; }
    public string ReportingMarks { get; set; } = string.Empty;
    public string CarType { get; set; } = string.Empty;
    public string? AarCode { get; set; }
    public string? HomeRoad { get; set; }
    public int? Capacity { get; set; }
}
