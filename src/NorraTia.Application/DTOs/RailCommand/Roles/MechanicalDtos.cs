/*
 * Immutable records that carry mechanical-shop data: counts and availability percentages per shop
 * and per fleet model, single bad orders with their routing, and a locomotive detail that nests
 * its open bad orders and maintenance history. Each is a sealed record with init-only properties,
 * so instances compare by value and change only through `with` copies.
 */
namespace NorraTia.Application.DTOs.RailCommand.Roles;

public sealed record ShopStatusDto
{
    public string ShopName { get; init; } = string.Empty;
    public int BadOrdersIn { get; init; }
    public int BadOrdersOut { get; init; }
    public int CriticalInQueue { get; init; }
    public int AvailabilityPct { get; init; }
    /// <summary>
    /// Defaults to "None" when not set, unlike BadOrderRoutingDto.Severity, which defaults to an
    /// empty string.
    /// </summary>
    public string Severity { get; init; } = "None";
}

public sealed record FleetModelHealthDto
{
    public string ModelName { get; init; } = string.Empty;
    public string EquipmentType { get; init; } = string.Empty;
    public int UnitCount { get; init; }
    public int AvailableCount { get; init; }
    public int BadOrderedCount { get; init; }
    public int AvailabilityPct { get; init; }
}

public sealed record BadOrderRoutingDto
{
    public Guid BadOrderId { get; init; }
    public Guid RollingStockId { get; init; }
    public string UnitNumber { get; init; } = string.Empty;
    public string FleetModel { get; init; } = string.Empty;
    /// <summary>
    /// FromLocation and ToShop may be null, so consumers must check them before use.
    /// </summary>
    public string? FromLocation { get; init; }
    public string? ToShop { get; init; }
    public string DefectCategory { get; init; } = string.Empty;
    public string? DefectDescription { get; init; }
    public string Status { get; init; } = string.Empty;
    public string Severity { get; init; } = string.Empty;
    public DateTime OpenedAt { get; init; }
}

public sealed record LocomotiveClusterDetailDto
{
    public Guid RollingStockId { get; init; }
    public string UnitNumber { get; init; } = string.Empty;
    public string FleetModel { get; init; } = string.Empty;
    public string EquipmentType { get; init; } = string.Empty;
    public int? NumberOfAxles { get; init; }
    /// <summary>
    /// These three collections default to empty arrays, so a detail built without them yields zero
    /// items rather than null.
    /// </summary>
    public IReadOnlyList<BadOrderRoutingDto> OpenBadOrders { get; init; } = Array.Empty<BadOrderRoutingDto>();
    public IReadOnlyList<MaintenanceHistoryRowDto> MaintenanceHistory { get; init; } =
        Array.Empty<MaintenanceHistoryRowDto>();
    public string RootCause { get; init; } = string.Empty;
    public IReadOnlyList<string> RecommendedActions { get; init; } = Array.Empty<string>();
}
