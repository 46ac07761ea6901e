using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Reference;

/// <summary>
/// Query to find equipment reference data for rolling stock.
/// This is called BEFORE AI analysis to check if we already have data.
/// If reference data exists with high confidence, minimal AI enrichment is needed.
/// </summary>
public record FindEquipmentReferenceQuery : IQuery<FindEquipmentReferenceResult>
{
    /// <summary>
    /// UPC barcode for direct product matching.
    /// Example: "025929688608"
    /// </summary>
    public string? UpcBarcode { get; init; }

    /// <summary>
    /// Manufacturer name.
    /// Example: "Atlas O", "Bowser", "MTH"
    /// </summary>
    public string? Manufacturer { get; init; }

    /// <summary>
    /// Catalog or item number.
    /// Example: "10-3599", "15545"
    /// </summary>
    public string? CatalogNumber { get; init; }

    /// <summary>
    /// Stock Keeping Unit (SKU) number.
    /// Example: "10003599"
    /// </summary>
    public string? Sku { get; init; }

    /// <summary>
    /// Reporting mark of the road.
    /// Example: "BNSF", "UP", "CSX", "NS"
    /// </summary>
    public string? ReportingMark { get; init; }

    /// <summary>
    /// Road number.
    /// Example: "1234", "98765"
    /// </summary>
    public string? RoadNumber { get; init; }

    /// <summary>
    /// Name of the railroad.
    /// Example: "Burlington Northern Santa Fe", "Union Pacific"
    /// </summary>
    public string? RoadName { get; init; }

    /// <summary>
    /// Scale of the model.
    /// Example: "HO", "O", "N"
    /// </summary>
    public string? Scale { get; init; }

    /// <summary>
    /// Type of rolling stock if already identified.
    /// </summary>
    public RollingStockType? Type { get; init; }

    /// <summary>
    /// Identification system used.
    /// </summary>
    public IdentificationSystem? IdentificationSystem { get; init; }

    /// <summary>
    /// European Vehicle Number (12-digit for European equipment).
    /// Example: "978017524042"
    /// </summary>
    public string? EuropeanVehicleNumber { get; init; }
}
