/*
 * Defines the two row shapes for the CSV exports. One row per rolling stock item covers identity,
 * model details, sound and DCC features, condition, purchase and value data, and storage. One row
 * per photo covers its item, capture details, AI summary and storage URL. Rows only hold values;
 * formatting is left to whatever writes the file.
 */
namespace NorraTia.Application.DTOs.Export;

/// <summary>
/// One row of the inventory CSV export (a rolling stock item).
/// </summary>
public class InventoryItemExportDto
{
    public string Name { get; set; } = string.Empty;
    public string ReportingMark { get; set; } = string.Empty;
    public string? RoadNumber { get; set; }
    public string RoadName { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string Scale { get; set; } = string.Empty;
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public int? YearManufactured { get; set; }
    /// <summary>
    /// Length, Width, Height and Weight carry no unit on the row, so the file holds bare numbers.
    /// </summary>
    public decimal? Length { get; set; }
    public decimal? Width { get; set; }
    public decimal? Height { get; set; }
    public decimal? Weight { get; set; }
    public string? Color { get; set; }
    public string? WheelArrangement { get; set; }
    public string? Era { get; set; }
    public string? Class { get; set; }
    public string? SubType { get; set; }
    /// <summary>
    /// IsWeathered, HasSound and HasDcc are plain bools, so an unset value exports as false rather
    /// than blank.
    /// </summary>
    public bool IsWeathered { get; set; }
    public bool HasSound { get; set; }
    public bool HasDcc { get; set; }
    public string? DccAddress { get; set; }
    public string? PowerType { get; set; }
    public string? DecoderBrand { get; set; }
    public string Condition { get; set; } = string.Empty;
    /// <summary>
    /// PurchasePrice, CurrentValue and InsuranceValue have no currency field beside them.
    /// </summary>
    public decimal? PurchasePrice { get; set; }
    public DateTime? PurchaseDate { get; set; }
    public string? PurchaseFrom { get; set; }
    public decimal? CurrentValue { get; set; }
    public DateTime? LastValuationDate { get; set; }
    public decimal? InsuranceValue { get; set; }
    public string? StorageLocation { get; set; }
    public string? DisplayStatus { get; set; }
    public string? ServiceStatus { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// One row of the photo-metadata CSV export.
/// </summary>
public class PhotoExportDto
{
    public string FileName { get; set; } = string.Empty;
    public string InventoryItemName { get; set; } = string.Empty;
    public string? InventoryItemRoadNumber { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CaptureDate { get; set; }
    public int? Width { get; set; }
    public int? Height { get; set; }
    /// <summary>
    /// FileSizeBytes is nullable, unlike StorageUrl, which defaults to an empty string.
    /// </summary>
    public long? FileSizeBytes { get; set; }
    public string? CameraModel { get; set; }
    public string Position { get; set; } = string.Empty;
    public string? Caption { get; set; }
    public string? AiAnalysisSummary { get; set; }
    public string? SubjectCategory { get; set; }
    public string? SubjectSubtype { get; set; }
    public string? Purpose { get; set; }
    public string StorageUrl { get; set; } = string.Empty;
}
