using NorraTia.Application.DTOs;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Parameters for a pre-generated report.
/// </summary>
public class ReportRequest
{
    /// <summary>Organization the report runs against.</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>Which report to produce.</summary>
    public ReportType ReportType { get; set; }

    /// <summary>Output format.</summary>
    public ExportFormat Format { get; set; } = ExportFormat.Pdf;

    /// <summary>Optional scope filter to a single inventory item.</summary>
    public Guid? ItemId { get; set; }

    /// <summary>Optional start date filter.</summary>
    public DateOnly? StartDate { get; set; }

    /// <summary>Optional end date filter.</summary>
    public DateOnly? EndDate { get; set; }

    /// <summary>Scale filter (e.g. "HO", "N").</summary>
    public string? ScaleFilter { get; set; }

    /// <summary>Type filter.</summary>
    public string? TypeFilter { get; set; }

    /// <summary>Manufacturer filter.</summary>
    public string? ManufacturerFilter { get; set; }

    /// <summary>Optional title override.</summary>
    public string? CustomTitle { get; set; }

    /// <summary>Include photos in the document.</summary>
    public bool IncludePhotos { get; set; } = true;

    /// <summary>Include valuation entries in the document.</summary>
    public bool IncludeValuations { get; set; } = true;

    /// <summary>Include maintenance history in the document.</summary>
    public bool IncludeMaintenanceHistory { get; set; } = true;

    /// <summary>Keep a record of this generation in the history.</summary>
    public bool SaveToHistory { get; set; } = true;
}

/// <summary>
/// Parameters for a raw data export.
/// </summary>
public class ExportInventoryRequest
{
    /// <summary>Organization whose inventory is exported.</summary>
    public Guid OrganizationId { get; set; }

    /// <summary>Output format.</summary>
    public ExportFormat Format { get; set; } = ExportFormat.Csv;

    /// <summary>
    /// Optional field allow-list.
    /// </summary>
    public List<string>? IncludeFields { get; set; }

    /// <summary>Optional scale filter.</summary>
    public string? ScaleFilter { get; set; }

    /// <summary>Optional equipment type filter.</summary>
    public string? TypeFilter { get; set; }

    /// <summary>Optional condition filter.</summary>
    public string? ConditionFilter { get; set; }

    /// <summary>Include photo metadata.</summary>
    public bool IncludePhotoMetadata { get; set; }

    /// <summary>Include valuation history.</summary>
    public bool IncludeValuationHistory { get; set; }

    /// <summary>Include maintenance logs.</summary>
    public bool IncludeMaintenanceLogs { get; set; }
}

/// <summary>
/// Outcome of a report/export operation - either a failure or raw file bytes.
/// </summary>
public class ExportResult
{
    /// <summary>True when the operation produced a file successfully.</summary>
    public bool Success { get; set; }

    /// <summary>Error message when Success == false.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Raw file bytes.</summary>
    public byte[]? Content { get; set; }

    /// <summary>Suggested download file name.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>MIME content type matching the format.</summary>
    public string ContentType { get; set; } = "application/octet-stream";

    /// <summary>Format that was produced.</summary>
    public ExportFormat Format { get; set; }

    /// <summary>Document id when the export was tracked in history.</summary>
    public Guid? DocumentId { get; set; }

    /// <summary>Number of records included.</summary>
    public int RecordCount { get; set; }

    /// <summary>UTC timestamp when the file was generated.</summary>
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;

    /// <summary>True when the failure was feature gating rather than an error.</summary>
    public bool FeatureNotAvailable { get; set; }

    /// <summary>Creates a non-feature failure result.</summary>
    public static ExportResult Failure(string message)
    {
        // Content stays null and ContentType keeps its octet-stream default, so callers must check
        // Success before reading the file bytes.
        return new ExportResult { Success = false, ErrorMessage = message };
    }

    /// <summary>Creates a failure result that signals a feature restriction.</summary>
    public static ExportResult FeatureRestricted(string message)
    {
        // FeatureNotAvailable lets callers tell a plan or gating restriction apart from a real
        // error, though Success is false in both cases.
        return new ExportResult
        {
            Success = false,
            ErrorMessage = message,
            FeatureNotAvailable = true
        };
    }

    /// <summary>Creates a successful file result.</summary>
    public static ExportResult Ok(byte[] content, string fileName, ExportFormat format, int recordCount = 0)
    {
        // ContentType is derived from the format here rather than passed in, so callers cannot
        // pair a file with a mismatched MIME type. FeatureNotAvailable stays false and DocumentId
        // stays unset on this path.
        return new ExportResult
        {
            Success = true,
            Content = content,
            FileName = fileName,
            ContentType = format.GetMimeType(),
            Format = format,
            RecordCount = recordCount
        };
    }
}

/// <summary>
/// Catalog entry describing an available report type and its capabilities.
/// </summary>
public class ReportTypeInfo
{
    /// <summary>Report type.</summary>
    public ReportType Type { get; set; }

    /// <summary>Display name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Short description.</summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>Icon CSS class.</summary>
    public string IconCss { get; set; } = string.Empty;

    /// <summary>Formats this report can be generated in.</summary>
    public IReadOnlyList<ExportFormat> AvailableFormats { get; set; } = Array.Empty<ExportFormat>();

    /// <summary>True when the report requires a premium subscription.</summary>
    public bool RequiresPremium { get; set; }

    /// <summary>True when the report is currently available.</summary>
    public bool IsAvailable { get; set; }

    /// <summary>Reason the report is unavailable, when IsAvailable is false.</summary>
    public string? UnavailableReason { get; set; }
}

/// <summary>
/// Summary of a previously generated document.
/// </summary>
public class GeneratedDocumentInfo
{
    /// <summary>Document id.</summary>
    public Guid Id { get; set; }

    /// <summary>Report/export type.</summary>
    public ReportType ReportType { get; set; }

    /// <summary>Format produced.</summary>
    public ExportFormat Format { get; set; }

    /// <summary>File name.</summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>File size in bytes.</summary>
    public long FileSizeBytes { get; set; }

    /// <summary>Number of records included.</summary>
    public int RecordCount { get; set; }

    /// <summary>Generation timestamp (UTC).</summary>
    public DateTime GeneratedAt { get; set; }

    /// <summary>Expiry timestamp (UTC), if any.</summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>Download URL for the stored file, when available.</summary>
    public string? DownloadUrl { get; set; }

    /// <summary>File size formatted for display (e.g. "1.2 MB").</summary>
    public string FormattedSize
    {
        // This value is computed on every read and not stored, so it always reflects the current
        // FileSizeBytes.
        get
        {
            // Thresholds use binary units, 1048576 = 1024 * 1024. Example: 1572864 bytes -> 1.5 MB
            // and 1536 bytes -> 1.5 KB, while 1023 bytes stays "1023 B". Negative sizes fall
            // through to the byte branch.
            return FileSizeBytes switch
            {
                >= 1048576 => $"{FileSizeBytes / 1048576.0:F1} MB",
                >= 1024 => $"{FileSizeBytes / 1024.0:F1} KB",
                _ => $"{FileSizeBytes} B"
            };
        }
    }
}
