/*
 * Defines two immutable query records for equipment references: a lookup by specific identifying
 * fields, and a filtered free-text search. Every criterion is nullable, so any field a caller
 * leaves unset stays null.
 */
#nullable enable
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces;

public sealed record EquipmentReferenceLookup
{
    public string? ReportingMark { get; init; }
    public string? RoadNumber { get; init; }
    public string? Manufacturer { get; init; }
    public string? CatalogNumber { get; init; }
    public string? UpcBarcode { get; init; }
    public string? Sku { get; init; }
    public string? Scale { get; init; }
    public string? RoadName { get; init; }
    public RollingStockType? Type { get; init; }
    public IdentificationSystem? IdentificationSystem { get; init; }
    public string? EuropeanVehicleNumber { get; init; }
    public string? VehicleKeeperMarking { get; init; }
}

public sealed record EquipmentReferenceSearch
{
    public string? FreeTextQuery { get; init; }
    public string? Manufacturer { get; init; }
    public string? Scale { get; init; }
    public string? RoadName { get; init; }
    public RollingStockType? Type { get; init; }
    /// <summary>
    /// Defaults to 0.5 when the caller sets no threshold; the decimal type keeps the value exact.
    /// </summary>
    public decimal MinimumConfidence { get; init; } = 0.5m;
}
