namespace NorraTia.Application.DTOs.Vision;

/// <summary>
/// Identification hints extracted from packaging images using AI vision analysis.
/// </summary>
public class VisionHintsDto
{
    // === Identification System Detection ===

    /// <summary>
    /// Detected identification system type.
    /// </summary>
    public string? IdentificationSystemType { get; set; }

    // === AAR Hints (North American railroads) ===

    /// <summary>
    /// Ownership prefix or roadname abbreviation.
    /// </summary>
    public string? ReportingMark { get; set; }

    /// <summary>
    /// Car number if visible.
    /// </summary>
    public string? RoadNumber { get; set; }

    /// <summary>
    /// Full roadname/reporting mark text if visible.
    /// </summary>
    public string? RoadName { get; set; }

    // === European ===

    /// <summary>
    /// European vehicle number.
    /// </summary>
    public string? EuropeanVehicleNumber { get; set; }

    /// <summary>
    /// Vehicle keeper/owner marking.
    /// </summary>
    public string? VehicleKeeperMarking { get; set; }

    // === China System ===

    /// <summary>
    /// Chinese vehicle type code or prefix.
    /// </summary>
    public string? ChineseTypePrefix { get; set; }

    // === Japan System ===

    /// <summary>
    /// Japanese vehicle class or type code.
    /// </summary>
    public string? JapaneseClassCode { get; set; }

    // === India System ===

    /// <summary>
    /// Indian zonal code.
    /// </summary>
    public string? IndianZonalCode { get; set; }

    // === Generic Hints (Any System) ===

    /// <summary>
    /// Manufacturer or company name.
    /// </summary>
    public string? ManufacturerName { get; set; }

    /// <summary>
    /// Manufacturer catalog number if visible on packaging.
    /// </summary>
    public string? CatalogNumber { get; set; }

    /// <summary>
    /// UPC barcode number if visible.
    /// </summary>
    public string? UpcBarcode { get; set; }

    /// <summary>
    /// Model railroad scale (HO, N, G, O, Z, etc.).
    /// </summary>
    public string? Scale { get; set; }

    /// <summary>
    /// All text visible on packaging.
    /// </summary>
    public List<string> VisibleText { get; set; } = new();

    /// <summary>
    /// Confidence score in the extracted hints.
    /// </summary>
    public int Confidence { get; set; }

    /// <summary>
    /// Time taken to analyze images in milliseconds.
    /// </summary>
    public int ProcessingTimeMs { get; set; }

    /// <summary>
    /// Whether vision analysis found any usable identification hints.
    /// </summary>
    public bool Success =>
        !string.IsNullOrEmpty(ReportingMark) ||
        !string.IsNullOrEmpty(RoadNumber) ||
        !string.IsNullOrEmpty(ManufacturerName) ||
        !string.IsNullOrEmpty(CatalogNumber) ||
        !string.IsNullOrEmpty(IdentificationSystemType) ||
        VisibleText.Count > 0;
}
