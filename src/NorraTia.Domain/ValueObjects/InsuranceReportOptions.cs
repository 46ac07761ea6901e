namespace NorraTia.Domain.ValueObjects;

/// <summary>
/// Configuration options for generating insurance report PDFs.
/// </summary>
public class InsuranceReportOptions
{
    // =========================================================================
    // REPORT METADATA
    // =========================================================================

    /// <summary>
    /// Report title displayed on cover page.
    /// </summary>
    public string ReportTitle { get; set; } = "Insurance Documentation Report";

    /// <summary>
    /// Optional subtitle for the report.
    /// </summary>
    public string? Subtitle { get; set; }

    // =========================================================================
    // SECTION TOGGLES
    // =========================================================================

    /// <summary>
    /// Include cover page with report metadata.
    /// </summary>
    public bool IncludeCoverPage { get; set; } = true;

    /// <summary>
    /// Include table of contents.
    /// </summary>
    public bool IncludeTableOfContents { get; set; }

    /// <summary>
    /// Include executive summary with totals and high-level metrics.
    /// </summary>
    public bool IncludeExecutiveSummary { get; set; } = true;

    /// <summary>
    /// Include detailed inventory list.
    /// </summary>
    public bool IncludeInventoryList { get; set; } = true;

    /// <summary>
    /// Include valuation summary with calculations.
    /// </summary>
    public bool IncludeValuationSummary { get; set; } = true;

    /// <summary>
    /// Include appendix with supporting data (photos, provenance records, etc).
    /// </summary>
    public bool IncludeAppendix { get; set; } = true;

    // =========================================================================
    // INVENTORY LIST OPTIONS
    // =========================================================================

    /// <summary>
    /// Include photos in inventory list.
    /// </summary>
    public bool IncludePhotos { get; set; } = true;

    /// <summary>
    /// Maximum photos to include per item (0 = none, 1-10).
    /// </summary>
    public int MaxPhotosPerItem { get; set; } = 3;

    /// <summary>
    /// Include item condition grade.
    /// </summary>
    public bool IncludeCondition { get; set; } = true;

    /// <summary>
    /// Include provenance/source information.
    /// </summary>
    public bool IncludeProvenance { get; set; } = true;

    /// <summary>
    /// Include purchase history and original cost.
    /// </summary>
    public bool IncludePurchaseHistory { get; set; } = true;

    /// <summary>
    /// Include serial numbers and unique identifiers.
    /// </summary>
    public bool IncludeSerialNumbers { get; set; } = true;

    /// <summary>
    /// Optimization: limit to top N most valuable items (for summary reports).
    /// 0 = include all items.
    /// </summary>
    public int TopValuableItemsCount { get; set; } = 10;

    /// <summary>
    /// Include scale breakdown in report.
    /// </summary>
    public bool IncludeScaleBreakdown { get; set; } = true;

    /// <summary>
    /// Include manufacturer breakdown in report.
    /// </summary>
    public bool IncludeManufacturerBreakdown { get; set; } = false;

    /// <summary>
    /// Include type/category breakdown in report.
    /// </summary>
    public bool IncludeTypeBreakdown { get; set; } = true;

    /// <summary>
    /// Include condition breakdown in report.
    /// </summary>
    public bool IncludeConditionBreakdown { get; set; } = true;

    /// <summary>
    /// Include all items in inventory (or only items with valuation).
    /// </summary>
    public bool IncludeAllItems { get; set; } = true;

    /// <summary>
    /// Minimum insured value to include in report (filter items below this).
    /// </summary>
    public decimal? MinimumValueThreshold { get; set; }

    /// <summary>
    /// Specific items to include (null = include all based on criteria).
    /// </summary>
    public List<Guid>? SelectedItemIds { get; set; }

    /// <summary>
    /// Specific photos per item (null = use first photo).
    /// </summary>
    public Dictionary<Guid, List<Guid>>? SelectedPhotoIds { get; set; }

    /// <summary>
    /// Filter by category (null = all categories) - Steam, Diesel, Railcars, Structures, etc.
    /// </summary>
    public string? CategoryFilter { get; set; }

    /// <summary>
    /// Filter by scale (null = all scales).
    /// </summary>
    public string? ScaleFilter { get; set; }

    // =========================================================================
    // INSURANCE VERIFICATION & COMPLIANCE
    // =========================================================================

    /// <summary>
    /// Include NorraTia brand footer and digital signature on each page.
    /// </summary>
    public bool IncludeNorraTiaBranding { get; set; } = true;

    /// <summary>
    /// Include unique QR code on each page linking to verification portal.
    /// </summary>
    public bool IncludeVerificationQrCode { get; set; } = true;

    /// <summary>
    /// Include document ID and generation timestamp.
    /// </summary>
    public bool IncludeDocumentId { get; set; } = true;

    /// <summary>
    /// Include "CONFIDENTIAL" watermark for insurance compliance.
    /// </summary>
    public bool IncludeConfidentialWatermark { get; set; } = true;

    /// <summary>
    /// Include generation timestamp and data source attribution.
    /// </summary>
    public bool IncludeLegalDisclaimer { get; set; } = true;

    /// <summary>
    /// Include valuation methodology disclosure in insurance summary.
    /// </summary>
    public bool IncludeValuationMethodology { get; set; } = true;

    /// <summary>
    /// Include professional attestation section on insurance appendix.
    /// </summary>
    public bool IncludeCertification { get; set; } = true;

    /// <summary>
    /// Include a note about market data sources and increment/decrement configuration.
    /// </summary>
    public bool IncludeMarketDataSources { get; set; } = true;

    /// <summary>
    /// Include maintenance and repair history from Service Management module.
    /// </summary>
    public bool IncludeMaintenanceHistory { get; set; }

    /// <summary>
    /// Include collector notes and internal comments.
    /// </summary>
    public bool IncludeNotes { get; set; }

    // =========================================================================
    // LAYOUT OPTIONS
    // =========================================================================

    /// <summary>
    /// Items per page in inventory (1-4).
    /// </summary>
    public int ItemsPerPage { get; set; } = 2;

    /// <summary>
    /// Page size (Letter or A4).
    /// </summary>
    public PageSizeOption PageSize { get; set; }

    /// <summary>
    /// Sort order for inventory (by value, alphabetical, category).
    /// </summary>
    public SortOrderOption SortOrder { get; set; }

    /// <summary>
    /// Optional custom logo URL for report branding.
    /// </summary>
    public string? CustomLogoUrl { get; set; }

    /// <summary>
    /// Creates default options for a standard insurance report.
    /// </summary>
    public static InsuranceReportOptions CreateDefault() => new();

    /// <summary>
    /// Creates default options for a quick summary report (minimal info).
    /// </summary>
    public static InsuranceReportOptions CreateQuickSummary() => new()
    {
        IncludeExecutiveSummary = true,
        IncludeInventoryList = true,
        IncludeValuationSummary = false,
        IncludeAppendix = false,
        IncludePhotos = false,
        IncludeProvenance = false,
        IncludeMaintenanceHistory = false,
        ItemsPerPage = 4
    };

    /// <summary>
    /// Creates default options for a comprehensive report (all details).
    /// </summary>
    public static InsuranceReportOptions CreateComprehensive() => new()
    {
        IncludeTableOfContents = true,
        IncludePhotos = true,
        MaxPhotosPerItem = 5,
        IncludeProvenance = true,
        IncludePurchaseHistory = true,
        IncludeMaintenanceHistory = true,
        IncludeNotes = true,
        IncludeManufacturerBreakdown = true,
        ItemsPerPage = 1
    };
}
